/*
 * Two plain data holders: MaskData groups a flat float mask with a list of stability values and a
 * list of boxes, and PointPromotion pairs integer X and Y coordinates with a string OpType.
 */
using SkiaSharp;

public class MaskData
{
    public float[] Mask { get; set; }

    public List<float> Stability { get; set; }

    public List<Jallavia.Breeze.Api.RealTime.Segmentation.Onnx.IModelProcessing.Box> Box { get; set; }

    public void Cat(MaskData other) { }

    public void Filter(float iouThresh, float stabilityScoreThresh) { }


    public IEnumerable<Jallavia.Breeze.Api.RealTime.Segmentation.Onnx.IModelProcessing.Box> BatchedMaskToBox()
    {
        return new List<Jallavia.Breeze.Api.RealTime.Segmentation.Onnx.IModelProcessing.Box>();
    }
}

public class PointPromotion
{
    public int X { get; set; }
    public int Y { get; set; }
    public string OpType { get; set; }
}
