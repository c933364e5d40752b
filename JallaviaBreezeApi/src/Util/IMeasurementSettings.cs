namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// Read-only view of the measurement settings of the workspace.
/// </summary>
public interface IMeasurementSettings
{
    bool UsePipelineRateKeeper { get; }
    int RuntimeQueueSize { get; }
    TimeSpan DarkReferenceValid { get; }
    TimeSpan WhiteReferenceValid { get; }
    bool UseWhiteRefIntensity { get; }
    int? WhiteReferenceFrames { get; }
}
