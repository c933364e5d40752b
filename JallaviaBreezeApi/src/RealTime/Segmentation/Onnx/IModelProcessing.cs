namespace Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;

/// <summary>
/// What a detection model gives back for the image it is shown.
/// </summary>
public interface IModelProcessing
{
    /// <summary>
    /// A detected box in image pixels, from (X1, Y1) to (X2, Y2), with its score and class label.
    /// </summary>
    public record Box(float X1, float Y1, float X2, float Y2, float Confidence, int Label);
}
