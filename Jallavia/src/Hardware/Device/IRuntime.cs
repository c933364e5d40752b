using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.Device;

/// <summary>
/// What the devices call back on the runtime that created them. Cameras get it in their
/// constructor; a camera made outside a runtime gets null.
/// </summary>
public interface IRuntime
{
    /// <summary>
    /// Sends the message to every event client under the given event name and code.
    /// </summary>
    void SendEvent(string message, string eventName = "InitializationEvent", int eventCode = 6001, bool shouldLog = true);

    /// <summary>
    /// A null id selects camera 0; throws when the camera is not initialized.
    /// </summary>
    ICamera GetCamera(int? id = null);
}
