using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// A segmentation that decides per pixel from a frame of the line (its model's output, or the
/// reference or raw frame): the marked pixels of an area are joined into objects of at least
/// "minarea" pixels.
/// </summary>
public abstract class AbstractHolderSegmentation : AbstractSegmentation, IRealtimeSampleDetectionSegmentation
{
    private readonly NumberParameter _minAreaParameter;
    private readonly ThreadLocal<SegmentationMatrix?> _matrix = new();

    protected AbstractHolderSegmentation(AbstractSegmentationInfo info, int minArea) : base(info)
    {
        AddParameter(_minAreaParameter = new NumberParameter("minarea", minArea));
    }

    public int MinArea => _minAreaParameter.GetValueInt();

    public int Overlap => 0;

    /// <summary>
    /// The frame the segmentation reads: by default its model's output.
    /// </summary>
    public virtual RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        return frameStack.ModelFrame(Analyse)!;
    }

    public virtual void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
    {
        PixelCountWithSampleInLine(frameStack, GetRealtimeFrame(frameStack), line);
    }

    protected virtual void PixelCountWithSampleInLine(RtFrameStack frameStack, RtFrame frame, SampleInLine line)
    {
        for (int i = 0; i < frame.Columns!.Value; i++)
        {
            line[i] = GetSegmentationValue(frameStack, frame, i);
        }
    }

    public IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, FunctionTreeNode node)
    {
        // Reads only its own parameters and the frames handed in, so one instance serves every
        // thread.
        return this;
    }

    /// <summary>
    /// Marks the pixels of baseArea the segmentation keeps and returns their connected areas.
    /// </summary>
    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var frames = framesAndRefs.Frames;
        var matrix = GetOrCreate(segmentationId, frames);
        var data = matrix.Data;
        baseArea.ForEveryPixel((x, y) =>
        {
            var frameStack = frames[y];
            if (GetSegmentationValue(frameStack, GetRealtimeFrame(frameStack), x))
            {
                data[y + 1][x + 1] = 1;
            }
        });
        return IdentifyAndAnalyseObject(matrix);
    }

    /// <summary>
    /// This thread's matrix for the frames, sized to their lines and width (padding 1) and
    /// cleared.
    /// </summary>
    protected SegmentationMatrix GetOrCreate(string segmentationId, RtFrameStackList frames)
    {
        var matrix = _matrix.Value;
        if (matrix == null)
        {
            return _matrix.Value = new SegmentationMatrix(CameraId, segmentationId, frames.Count, frames.Width.Value);
        }
        matrix.Resize(frames.Count, frames.Width.Value);
        return matrix;
    }

    /// <summary>
    /// The connected areas of the matrix with at least MinArea pixels, analysed with the
    /// segmentation's object modes.
    /// </summary>
    protected SpatialObjectList IdentifyAndAnalyseObject(SegmentationMatrix matrix)
    {
        var found = new RtObjectIdentificationHelper.RtIdentifiedObjectList(ObjectModes);
        RtObjectIdentificationHelper.IdentifyAreas(matrix, 0, 0, MinArea, found);
        return new SpatialObjectList(found);
    }

    public override void CleanUp()
    {
        _matrix.Value?.CleanUp();
        _matrix.Value = null;
        base.CleanUp();
    }
}
