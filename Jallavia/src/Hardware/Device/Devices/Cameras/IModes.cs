namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Handles device modes that can be turned on and off.
/// </summary>
public interface IModes
{
    /// <summary>
    /// The name of the current mode.
    /// </summary>
    string GetMode();

    int GetModeId();

    void SetModeId(int modeId);

    /// <summary>
    /// Reads the mode name; is set with a mode id, as GetModes lists them ("id#name").
    /// </summary>
    string Mode
    {
        get => GetMode();
        set => SetModeId(int.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
    }
}
