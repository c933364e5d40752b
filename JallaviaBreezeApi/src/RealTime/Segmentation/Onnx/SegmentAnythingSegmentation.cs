/*
 * Init opens the encoder and decoder sessions that Perform uses, and CleanUp disposes of them.
 * Perform builds a square grey image from the reference or raw frames of the lines inside the base
 * area's bounding box. It passes the encoder's first output, together with a point prompt, to the
 * decoder. It then tests the first mask against the threshold at each pixel of the base area.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX;

/// <summary>
/// Segment Anything with the exported "encoder" and "decoder" ONNX models: the base area's bounding
/// box is shown to the encoder as a grey image (mean over the bands) scaled so its longer side is
/// 1024 pixels, the decoder is prompted with one foreground point at the area's centre, and the
/// base area's pixels where the first mask is above "threshold" become the object.
/// </summary>
public class SegmentAnythingSegmentation : AbstractSegmentation
{
    /// <summary>
    /// This is the side length of the square input image, so the tensor is 1 x 3 x 1024 x 1024.
    /// </summary>
    private const int ImageSize = 1024;

    private readonly FileParameter _encoderParameter;
    private readonly FileParameter _decoderParameter;
    private readonly NumberParameter _thresholdParameter;
    private InferenceSession? _encoder;
    private InferenceSession? _decoder;

    public SegmentAnythingSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_encoderParameter = new FileParameter("encoder"));
        AddParameter(_decoderParameter = new FileParameter("decoder"));
        AddParameter(_thresholdParameter = new NumberParameter("threshold", 0));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The sessions are created on each Init, and Perform dereferences both without checking
        // for null.
        _encoder = new InferenceSession(_encoderParameter.GetFileUsingConstants(workflow),
            OnnxUtils.GetPreFilledSessionOptions(false, OnnxUtils.DefaultThreadCount, null));
        _decoder = new InferenceSession(_decoderParameter.GetFileUsingConstants(workflow),
            OnnxUtils.GetPreFilledSessionOptions(false, OnnxUtils.DefaultThreadCount, null));
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var box = baseArea.BoundingBox;
        // For a box 200 wide and 100 high, scale is 5.12, so the image is filled over 1024 x 512
        // pixels and the rest of the tensor stays zero.
        var scale = (float)ImageSize / Math.Max(box.Width, box.Height);
        var image = new DenseTensor<float>([1, 3, ImageSize, ImageSize]);
        for (var y = 0; y < (int)(box.Height * scale); y++)
        {
            var frame = framesAndRefs.Frames[box.Y + (int)(y / scale)].ReferenceOrRawFrame!;
            for (var x = 0; x < (int)(box.Width * scale); x++)
            {
                var column = box.X + (int)(x / scale);
                float sum = 0;
                // The grey value is the mean over the frame's rows at this column. The same value
                // is then written into all three channels.
                for (var w = 0; w < frame.Rows.Value; w++) sum += frame[w, column];
                for (var c = 0; c < 3; c++) image[0, c, y, x] = sum / frame.Rows.Value;
            }
        }
        // The image is bound to the encoder's first input name.
        using var encoded = _encoder!.Run([NamedOnnxValue.CreateFromTensor(_encoder.InputMetadata.Keys.First(), image)]);

        // The centre is taken relative to the box; it is multiplied by scale below to give image
        // coordinates.
        var prompt = new PointPromotion { X = (int)(baseArea.CenterPoint.X - box.X), Y = (int)(baseArea.CenterPoint.Y - box.Y), OpType = "+" };
        // Label 1 marks a foreground point. The mask input is a zero 256 x 256 tensor with
        // has_mask_input 0, and orig_im_size is given as height then width.
        using var decoded = _decoder!.Run([
            NamedOnnxValue.CreateFromTensor("image_embeddings", encoded.First().AsTensor<float>()),
            NamedOnnxValue.CreateFromTensor("point_coords", new DenseTensor<float>(new[] { prompt.X * scale, prompt.Y * scale }, [1, 1, 2])),
            NamedOnnxValue.CreateFromTensor("point_labels", new DenseTensor<float>(new[] { 1f }, [1, 1])),
            NamedOnnxValue.CreateFromTensor("mask_input", new DenseTensor<float>([1, 1, 256, 256])),
            NamedOnnxValue.CreateFromTensor("has_mask_input", new DenseTensor<float>(new[] { 0f }, [1])),
            NamedOnnxValue.CreateFromTensor("orig_im_size", new DenseTensor<float>(new float[] { box.Height, box.Width }, [2]))
        ]);
        // The first output holds the masks, 1 x masks x height x width, at the box's size.
        var masks = decoded.First().AsTensor<float>();
        var threshold = _thresholdParameter.GetValueFloat();
        // Mask coordinates are shifted by the box origin, and only pixels of the base area are
        // tested. If none is above the threshold, the list is empty.
        return SingleObjectOf(baseArea, (x, y) => masks[0, 0, y - box.Y, x - box.X] > threshold);
    }

    public override void CleanUp()
    {
        _encoder?.Dispose();
        _decoder?.Dispose();
        // Both fields are set to null, so a later Init creates new sessions.
        _encoder = _decoder = null;
        base.CleanUp();
    }

    public class SegmentAnythingSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new SegmentAnythingSegmentation(this);
        public override string Name => "SegmentAnythingSegmentation";
    }
}
