namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Decides when a running measurement ends.
/// </summary>
public interface IMeasurementStrategy
{
    /// <summary>
    /// True when the measurement ends after frameCount lines, objectFinished telling whether an
    /// identified object was completed with the last line.
    /// </summary>
    bool MeasurementEnd(long frameCount, bool objectFinished);
}
