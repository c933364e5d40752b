namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// A measurement of a fixed number of lines; a negative length (the frame count -1) runs on until stopped.
/// </summary>
public class ByLengthMeasurementStrategy(int length) : IMeasurementStrategy
{
    public int Length { get; } = length;

    public bool MeasurementEnd(long frameCount, bool objectFinished) => Length >= 0 && frameCount >= Length;
}
