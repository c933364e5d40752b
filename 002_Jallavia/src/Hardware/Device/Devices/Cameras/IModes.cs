namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Handles device modes that can be turned on and off.
/// </summary>
public interface IModes
{
    string GetMode();
    void SetMode(string modeId);

    string Mode
    {
        get => GetMode();
        set => SetMode(value);
    }
}
