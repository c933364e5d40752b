/*
 * Splits a sample area into bands along y using a repeating pattern: a run of kept lines (the
 * frames count) followed by a run of skipped lines (the gap). It also accepts or rejects single
 * lines by frame number using the same pattern. Init copies the parameters into fields that the
 * other members read, so it must run first. Perform builds one object per period from the first
 * frames-plus-overlap lines, while GetSegmentationValue and PixelCountWithSampleInLine test a
 * line's frame number against the period. Segmented reports success even without samples unless
 * reqsamples is set.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class FramesSegmentation : AbstractSegmentation, IRealtimeSampleDetectionSegmentation
{
    public class FramesSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new FramesSegmentation(this);
        }

        public override string Name
        {
            get
            {
                return "FramesSegmentation";
            }
        }
    }

    private readonly NumberParameter framesParameter;
    private readonly NumberParameter gapParameter;
    private readonly NumberParameter overlapParameter;
    private readonly BoolParameter requiredChildNodesParameter;

    public FramesSegmentation(AbstractSegmentationInfo info)
        : base(info)
    {
        AddParameter(framesParameter = new NumberParameter("frames", 10.0));
        AddParameter(gapParameter = new NumberParameter("gap", 0.0));
        AddParameter(overlapParameter = new NumberParameter("overlap", 0.0));
        AddParameter(requiredChildNodesParameter = new BoolParameter("reqsamples", false));
        AddOutput("value");
    }

    /// <summary>
    /// _total is the period length (frames plus gap), and _framesOverlap is the number of lines
    /// Perform keeps per period (frames plus overlap).
    /// </summary>
    private int _frames, _total, _overlap, _framesOverlap, _gap;
    private bool _requireNoSamples;

    public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(rtWorkflow, workflowInfo, node, holder);
        _frames = framesParameter.GetValueInt();
        _gap = gapParameter.GetValueInt();
        _total = _frames + _gap;
        _overlap = overlapParameter.GetValueInt();
        _framesOverlap = _frames + _overlap;
        // Stores the inverse of reqsamples, so Segmented treats an area as segmented whenever
        // samples are not required.
        _requireNoSamples = !requiredChildNodesParameter.ValueBool;
    }

    public int MinArea
    {
        get
        {
            return 0;
        }
    }

    public int Overlap
    {
        get
        {
            return _overlap;
        }
    }

    public override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
    {
        return GetSegmentationValue(frameStack, mf, i, true);
    }

    public bool GetSegmentationValue(RtFrameStack frameStack, RtFrame? mf, int i, bool checkGap)
    {
        // With no gap every line passes. PixelCountWithSampleInLine skips this shortcut, but with
        // gap 0 the modulo below is always below frames, so every line passes there too.
        if (checkGap && _gap == 0) return true;
        long frameNumber = frameStack.PixelLine.FrameNumber;
        // The first frame is always accepted
        if (frameNumber == 0)
            return true;
        // Within each period, positions 0 to frames-1 pass.
        // With frames 10 and gap 2, frame 12 passes and frame 10 fails.
        long quotient = frameNumber % _total;
        return quotient < _frames;
    }

    public void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
    {
        // Marks the whole line as inside or outside; the frame-number test ignores the frame and
        // pixel index, so null and 0 are passed.
        line.SetAll(GetSegmentationValue(frameStack, null, 0, false));
    }

    public IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, FunctionTreeNode node)
    {
        // No more required changes in this specific clone for this segmentation (already thread safe).
        // We do not have to create copy of this Segmentation Filter. 
        // We can reuse the same instance of this Segmentation Filter
        return this;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        SpatialObjectList list = new(Array.Empty<ISpatialObject>());
        RtRectangle boundingBox = baseArea.BoundingBox;
        // Areas no taller than one kept band plus overlap are returned whole as their bounding
        // rectangle instead of being split.
        if (boundingBox.Height > _framesOverlap)
        {
            List<IdentifiedObject> sobjects = [];
            {
                // Creates one object per started period: a height of 30 with a period of 12 gives
                // ceil(2.5) = 3 objects.
                int dist = (int)MathF.Ceiling((float)boundingBox.Height / _total);
                for (int i = 0; i < dist; i++)
                    sobjects.Add(new IdentifiedObject());
            }

            baseArea.ForEveryPixel(
                (x, y) =>
                {
                    int relY = y - boundingBox.Y;
                    int quotient = relY / _total;
                    int modulo = relY - _total * quotient;
                    if (modulo < _framesOverlap)
                        sobjects[quotient].Add(x, y, 1);
                }
            );

            // Empty objects are dropped; the others are analysed in border mode before being added
            // to the result.
            ObjectModes oModes = new(ObjectMode.Border);
            for (int i = 0; i < sobjects.Count; i++)
            {
                IdentifiedObject so = sobjects[i];
                if (so.Count > 0)
                {
                    so.AnalyseObject(oModes);
                    list.Add(so);
                }
            }
        }
        else
            list.Add(new SpatialRectangleObject(boundingBox.X, boundingBox.Y, boundingBox.Width, boundingBox.Height));
        return list;
    }

    public override bool Segmented(bool segmented)
    {
        // Reports success when segmentation found something or when reqsamples is off.
        return segmented || _requireNoSamples;
    }
}
