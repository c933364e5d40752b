using lucidio;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// One open LucidControl module per port, shared by the sample mover and the workflow actions that
/// write to it. A module that is not open is opened again on the next request.
/// </summary>
public sealed class LucidControlDeviceHolder
{
    public static LucidControlDeviceHolder Instance { get; } = new();

    private readonly Dictionary<string, LucidControl> _devices = new();
    private readonly Lock _lock = new();

    private LucidControlDeviceHolder() { }

    /// <summary>
    /// The module on the port, opened as a digital output (DO) module or an analog output (AO)
    /// module; callers check IsOpened.
    /// </summary>
    public LucidControl GetDevice(string port, bool digital)
    {
        using (_lock.EnterScope())
        {
            if (_devices.TryGetValue(port, out var device) && device.IsOpened())
            {
                return device;
            }

            device = digital ? new LucidControlDO(port) : new LucidControlAO(port);
            device.Open();
            _devices[port] = device;
            return device;
        }
    }

    public void CloseDeviceOnPort(string port)
    {
        using (_lock.EnterScope())
        {
            if (_devices.Remove(port, out var device))
            {
                device.Close();
            }
        }
    }
}
