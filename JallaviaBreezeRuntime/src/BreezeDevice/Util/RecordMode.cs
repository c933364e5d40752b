namespace Jallavia.BreezeDevice.Util;

/// <summary>
/// Whether a loaded workflow records measurements: only when the load command names one.
/// </summary>
public enum RecordMode
{
    NoMeasurement,
    DefaultMeasurements
}
