namespace Jallavia.Hardware.Device.Devices.Motors;

/// <summary>
/// Sets how a motor move is driven.
/// </summary>
public enum MotorDriveMode
{
	Relative,
	Absolute,
	Homing,
	Continuous
}

public enum MotorDirection
{
    NotSet,
    Forward,
    Reverse,
    Up,
    Down
}

public delegate void MotorRunCompletedEventHandler(Object sender, EventArgs e);
