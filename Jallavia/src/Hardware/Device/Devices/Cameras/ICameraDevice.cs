namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Marks cameras that reach their device over the network with the project's own protocols
/// rather than through a vendor SDK.
/// </summary>
public interface ICameraDevice
{
}
