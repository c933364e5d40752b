using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Onnx;
using Jallavia.Breeze.Api.Util.Image;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.Onnx;

/// <summary>
/// Object detection with the ONNX model in "model": the base area's bounding box is shown to it
/// as a grey image (mean intensity over the bands, in all three channels, 1 x 3 x height x width),
/// and each row (x1, y1, x2, y2, score, label) of its output with a score of at least
/// "confidence" becomes a labelled rectangle.
/// </summary>
public partial class OnnxSegmentation : AbstractSegmentation
{
    private readonly FileParameter _modelParameter;
    private readonly NumberParameter _confidenceParameter;
    private InferenceSession? _session;

    public OnnxSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_modelParameter = new FileParameter("model"));
        AddParameter(_confidenceParameter = new NumberParameter("confidence", 0.5));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _session = new InferenceSession(_modelParameter.GetFileUsingConstants(workflow),
            OnnxUtils.GetPreFilledSessionOptions(false, OnnxUtils.DefaultThreadCount, null));
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var box = baseArea.BoundingBox;
        var image = new DenseTensor<float>([1, 3, box.Height, box.Width]);
        baseArea.ForEveryPixel((x, y) =>
        {
            var frame = framesAndRefs.Frames[y].ReferenceOrRawFrame;
            float sum = 0;
            for (var w = 0; w < frame.Rows.Value; w++) sum += frame[w, x];
            for (var c = 0; c < 3; c++) image[0, c, y - box.Y, x - box.X] = sum / frame.Rows.Value;
        });
        using var results = _session!.Run([NamedOnnxValue.CreateFromTensor(_session.InputMetadata.Keys.First(), image)]);
        var objectList = new SpatialObjectList();
        foreach (var detected in Boxes(results.First().AsTensor<float>(), _confidenceParameter.GetValueFloat()))
        {
            objectList.Add(new SpatialRectangleObjectWithLabel(box.X + (int)detected.X1, box.Y + (int)detected.Y1,
                (int)(detected.X2 - detected.X1), (int)(detected.Y2 - detected.Y1), detected.Label, detected.Confidence));
        }
        return objectList;
    }

    /// <summary>
    /// The rows (x1, y1, x2, y2, score, label) of the last two dimensions with a score of at least
    /// confidence.
    /// </summary>
    public static List<IModelProcessing.Box> Boxes(Tensor<float> output, float confidence)
    {
        var values = output.ToArray();
        var boxes = new List<IModelProcessing.Box>();
        for (var i = 0; i + 6 <= values.Length; i += 6)
        {
            if (values[i + 4] >= confidence)
            {
                boxes.Add(new IModelProcessing.Box(values[i], values[i + 1], values[i + 2], values[i + 3], values[i + 4], (int)values[i + 5]));
            }
        }
        return boxes;
    }

    public override void CleanUp()
    {
        _session?.Dispose();
        _session = null;
        base.CleanUp();
    }

    public class OnnxSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new OnnxSegmentation(this);
        public override string Name => "OnnxSegmentation";
    }
}
