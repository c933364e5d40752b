namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Every object identified in the running scan is a measurement of its own: one ends with each
/// completed object.
/// </summary>
public class ByObjectParallelIdentificationMeasurementStrategy : IMeasurementStrategy
{
    public bool MeasurementEnd(long frameCount, bool objectFinished) => objectFinished;
}
