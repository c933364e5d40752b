using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Action;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Evaluate;

/// <summary>
/// Evaluates an analysis tree over the frames of one measurement. The root sample stands for the
/// area evaluated; each segmentation below a sample's node (not below another segmentation) cuts
/// the sample's area into objects, which become its child samples and are evaluated by the nodes
/// below the segmentation's port. Then the descriptors among a sample's nodes give its values, and
/// its actions run on it.
/// </summary>
public class WorkflowEvaluation
{
    /// <summary>
    /// A test hook: the next evaluation throws a NullReferenceException, once.
    /// </summary>
    public static bool IntegrationTestThrowNpeOnNext { get; set; }

    private readonly FunctionTreeNode _root;
    private readonly Resolution _resolution;
    private readonly WorkflowInfo? _workflowInfo;
    private readonly bool _rootAverage;

    public WorkflowEvaluation(FunctionTreeNode root, Resolution resolution, WorkflowInfo? workflowInfo)
    {
        _root = root;
        _resolution = resolution;
        _workflowInfo = workflowInfo;
        var rootModes = new ObjectModes();
        foreach (var descriptor in root.GetDescriptorNodes(true, false))
        {
            descriptor.AddObjectModes(rootModes);
        }
        _rootAverage = rootModes.IsAverage;
    }

    public RtFramesAndRefs FrameAndRefs { get; private set; } = null!;

    public Sample RootSample { get; private set; } = null!;

    /// <summary>
    /// True when objects were found in the area.
    /// </summary>
    public bool FoundSamples => RootSample.ChildList.Count > 0;

    /// <summary>
    /// Evaluates the whole tree over baseArea, whose Y counts from the first of the frames;
    /// frameNumber is the number of that frame.
    /// </summary>
    public void Analyse(RtFramesAndRefs framesAndRefs, long frameNumber, ISpatialObject baseArea)
    {
        CreateRootSample(framesAndRefs, frameNumber, baseArea);
        Segment(_root, RootSample, baseArea);
        Describe(_root, RootSample, baseArea);
    }

    /// <summary>
    /// Only the root sample with its descriptors and actions: the objects are left to the
    /// evaluations of the measurement's object cuts.
    /// </summary>
    public void AnalyseRoot(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea)
    {
        CreateRootSample(framesAndRefs, 0, baseArea);
        Describe(_root, RootSample, baseArea);
    }

    private void CreateRootSample(RtFramesAndRefs framesAndRefs, long frameNumber, ISpatialObject baseArea)
    {
        if (IntegrationTestThrowNpeOnNext)
        {
            IntegrationTestThrowNpeOnNext = false;
            throw new NullReferenceException("Integration test: evaluation failed on purpose");
        }

        FrameAndRefs = framesAndRefs;
        if (baseArea is SpatialRectangleObject rectangle)
        {
            rectangle.Resolution = _resolution.Value;
        }
        RootSample = new Sample(baseArea);
        RootSample.Clear(baseArea, frameNumber, null!);
        // A spectrum given with the frames (e.g. the measurement's average) is the root's.
        RootSample.SamplePath.SetAverageProfiles(framesAndRefs.RootSpectrum ?? (_rootAverage ? Average(baseArea) : null));
    }

    private bool Supported(FunctionTreeNode node) => RtWorkflowHelper.SupportNode(node, _workflowInfo!);

    private void Segment(FunctionTreeNode node, Sample sample, ISpatialObject area)
    {
        foreach (var child in node.ChildList.Where(Supported))
        {
            if (child is SegmentationNode segmentationNode)
            {
                SegmentWith(segmentationNode, sample, area);
            }
            else
            {
                Segment(child, sample, area);
            }
        }
    }

    /// <summary>
    /// An object that does not count as segmented (see AbstractSegmentation.Segmented) is dropped
    /// and its pixels go back to the pool.
    /// </summary>
    private void SegmentWith(SegmentationNode node, Sample parent, ISpatialObject area)
    {
        var segmentation = (AbstractSegmentation)node.Function;
        var port = node.ChildList.FirstOrDefault();
        bool segmentsFurther = port?.HasSegmentation ?? false;
        var objects = segmentation.Perform(FrameAndRefs, area, node.Id);
        foreach (var spatialObject in objects)
        {
            var identifiedObject = spatialObject as IdentifiedObject;
            var sample = new Sample();
            sample.Clear(spatialObject, parent.FrameNumber, node.Id, identifiedObject?.Attributes);
            parent.AddChild(sample);
            objects.Init(sample);
            if (identifiedObject != null)
            {
                identifiedObject.Resolution = _resolution.Value;
                identifiedObject.Sample = sample;
            }
            else if (spatialObject is SpatialRectangleObject rectangle)
            {
                rectangle.Resolution = _resolution.Value;
            }

            if (port != null)
            {
                Segment(port, sample, spatialObject);
            }
            if (!segmentation.Segmented(!segmentsFurther || sample.ChildList.Count > 0))
            {
                parent.ChildList.Remove(sample);
                SamplePool.Instance(segmentation.CameraId).Release(sample);
                continue;
            }

            if (segmentation.ObjectModes.IsAverage)
            {
                sample.SamplePath.SetAverageProfiles(Average(spatialObject));
            }
            if (port != null)
            {
                Describe(port, sample, spatialObject);
            }
        }
    }

    private void Describe(FunctionTreeNode node, Sample sample, ISpatialObject area)
    {
        foreach (var child in node.ChildList.Where(c => c is not SegmentationNode && Supported(c)))
        {
            if (child is DescriptorTreeNode descriptorNode)
            {
                var descriptor = (AbstractDescriptor)descriptorNode.Function;
                bool childrenFirst = descriptor.ChildDescriptorsAreInput();
                if (childrenFirst)
                {
                    Describe(child, sample, area);
                }
                var values = descriptor.Perform(descriptorNode, sample, FrameAndRefs, area);
                if (values.Length > 0 && descriptor.HasResult(0))
                {
                    sample.DescriptorHolder[descriptorNode.Id] = values[0];
                }
                if (childrenFirst)
                {
                    continue;
                }
            }
            else if (child is ActionNode actionNode && (_workflowInfo?.CallActions ?? true))
            {
                actionNode.Perform(actionNode, sample, FrameAndRefs, area);
            }
            Describe(child, sample, area);
        }
    }

    /// <summary>
    /// The mean spectrum of the area's pixels in the reference (or raw) frames; null without
    /// frames.
    /// </summary>
    private float[]? Average(ISpatialObject area)
    {
        var frames = FrameAndRefs.Frames;
        if (frames.Count == 0)
        {
            return null;
        }

        float[]? sum = null;
        int count = 0;
        area.ForEveryPixel((x, y) =>
        {
            var frame = frames[y].ReferenceOrRawFrame!;
            sum ??= new float[frame.Rows.Value];
            for (int band = 0; band < sum.Length; band++)
            {
                sum[band] += frame[band, x];
            }
            count++;
        });
        return sum?.Select(v => v / count).ToArray();
    }
}
