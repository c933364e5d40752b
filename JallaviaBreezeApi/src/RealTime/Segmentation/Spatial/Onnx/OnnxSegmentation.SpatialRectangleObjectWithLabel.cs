namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.Onnx;

public partial class OnnxSegmentation
{
    /// <summary>
    /// A detected box with the class label and confidence the model gave it.
    /// </summary>
    public sealed class SpatialRectangleObjectWithLabel(int x, int y, int width, int height, int label, float confidence)
        : SpatialRectangleObject(x, y, width, height)
    {
        public int Label { get; } = label;

        public float Confidence { get; } = confidence;
    }
}
