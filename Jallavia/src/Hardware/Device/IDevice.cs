namespace Jallavia.Hardware.Device;

/// <summary>
/// Marks cameras, motors and outputs as devices. Nothing is called through it: GetName is a
/// property on cameras and a method on motors.
/// </summary>
public interface IDevice
{
}
