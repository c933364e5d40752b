namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Frames per second.
/// </summary>
public record FrameRate(float Value)
{
    /// <summary>
    /// Milliseconds per frame: 100 fps gives 10 ms.
    /// </summary>
    public float FramePeriodFloat() => 1000f / Value;
}
