/*
 * Defines the ways a motor move can be driven and the directions it can take, where several alias
 * names share one base value, plus a run-completed event handler signature.
 */
namespace Jallavia.Hardware.Device.Devices.Motors;

/// <summary>
/// Sets how a motor move is driven.
/// </summary>
public enum MotorDriveMode
{
	Relative,
	Absolute,
	Homing,
	Continuous,
	Normal,
	Velocity,
	/// <summary>
	/// These aliases are equal to their base member, so converting the value back to a name may
	/// give any one of them, and a switch can hold only one case for them.
	/// </summary>
	Position = Absolute,
	GoTo = Absolute,
	ToLocation = Absolute,
	Home = Homing,
	ToStart = Homing,
	Found = Homing,
	Scan = Continuous
}

public enum MotorDirection
{
    NotSet,
    Forward,
    Reverse,
    Up,
    Down,
    Clockwise,
    Left,
    Right,
    Backward = Reverse,
    Positive = Forward,
    Negative = Reverse
}

public delegate void MotorRunCompletedEventHandler(Object sender, EventArgs e);
