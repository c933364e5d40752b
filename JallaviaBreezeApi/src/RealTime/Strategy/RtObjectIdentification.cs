using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Cuts the running line scan into measurements. The segmentations at the top of the analysis
/// tree that work line by line mark the pixels of each line where a sample is (without one, every
/// pixel is); consecutive lines with marked pixels make an object, which ends at the first line
/// without any and then takes Overlap lines more, and counts only with at least MinArea marked
/// pixels. After each line the strategy decides from the lines of the running measurement and
/// whether an object was finished: a measurement ended by length holds every line since the last
/// end, one ended by an object the object's lines. The lines are held (see RtFrameStackList) until
/// the measurement that needs them is handed on, or they turn out not to be needed.
/// </summary>
public class RtObjectIdentification
{
    /// <summary>
    /// When MeasurementEnded: the measurement's lines, the area to evaluate (all of them, with
    /// Y relative to the first) and the frame number of its first line.
    /// </summary>
    public record MeasurementEndInformation(bool MeasurementEnded, RtFrameStackList? FrameStackList = null,
        SpatialRectangleObject? BaseArea = null, long FrameNumber = 0);

    private static readonly MeasurementEndInformation NotEnded = new(false);

    /// <summary>
    /// An object's lines by index in the held lines; OverlapLeft is -1 while the object is open.
    /// </summary>
    private sealed class Cut
    {
        public int Start;
        public int End;
        public long Pixels;
        public int OverlapLeft = -1;
    }

    private readonly IMeasurementStrategy _strategy;
    private readonly IRealtimeSampleDetectionSegmentation? _detection;
    private readonly SampleInLine _line = new(0);
    private readonly bool _endsByLength;
    private readonly bool _endsByObject;
    // The frame number is taken when a line arrives: a camera frame can be reused for a later line.
    private readonly List<(RtFrameStack Stack, long FrameNumber)> _lines = new();
    private readonly List<Cut> _cuts = new();
    private long _frameCount;

    public RtObjectIdentification(RtWorkflow workflow, WorkflowInfo workflowInfo, IMeasurementStrategy strategy)
    {
        _strategy = strategy;
        // A strategy that ends after some number of lines needs all of them, one that ends only
        // with objects their lines; one that never ends (length -1) holds none.
        _endsByLength = strategy.MeasurementEnd(long.MaxValue, false);
        _endsByObject = strategy.MeasurementEnd(long.MaxValue, true);
        if (workflow.HasSegmentation)
        {
            var detections = new List<IRealtimeSampleDetectionSegmentation>();
            AddDetections(workflowInfo.AnalyseTree.Root, workflowInfo, detections);
            _detection = detections.Count switch
            {
                0 => null,
                1 => detections[0],
                _ => new RealtimeSampleDetectionList(detections)
            };
        }
    }

    /// <summary>
    /// The first segmentations below the node (none below another) that can tell line by line
    /// where samples are.
    /// </summary>
    private static void AddDetections(FunctionTreeNode node, WorkflowInfo workflowInfo, List<IRealtimeSampleDetectionSegmentation> detections)
    {
        foreach (var child in node.ChildList.Where(c => RtWorkflowHelper.SupportNode(c, workflowInfo)))
        {
            if (child is not SegmentationNode)
            {
                AddDetections(child, workflowInfo, detections);
            }
            else if (child.Function is IRealtimeSampleDetectionSegmentation detection)
            {
                detections.Add(detection.CreateCloneForThreadSafety(workflowInfo, child));
            }
        }
    }

    private int MinArea => _detection?.MinArea ?? 0;

    private int Overlap => _detection?.Overlap ?? 0;

    public MeasurementEndInformation ApplyFrameAndReturnMeasurementEnd(RtFrameStack frameStack)
    {
        if (!_endsByLength && !_endsByObject)
        {
            return NotEnded;
        }

        _frameCount++;
        int pixels = SamplePixels(frameStack);
        if (_endsByLength || pixels > 0 || _cuts.Count > 0)
        {
            Hold(frameStack);
        }

        int index = _lines.Count - 1;
        Cut? finished = null;
        var open = _cuts.FirstOrDefault(c => c.OverlapLeft < 0);
        if (pixels > 0)
        {
            if (open == null)
            {
                _cuts.Add(open = new Cut { Start = index });
            }
            open.Pixels += pixels;
        }
        else if (open != null)
        {
            // The object ended with the line before; the next Overlap lines, this one first,
            // still belong to it.
            open.End = index - 1;
            open.OverlapLeft = Overlap;
            if (Overlap == 0)
            {
                finished = open;
            }
        }

        foreach (var cut in _cuts.Where(c => c.OverlapLeft > 0))
        {
            cut.End = index;
            if (--cut.OverlapLeft == 0)
            {
                finished = cut;
            }
        }

        bool objectFinished = false;
        if (finished != null)
        {
            _cuts.Remove(finished);
            objectFinished = finished.Pixels >= MinArea;
        }

        MeasurementEndInformation end = NotEnded;
        if (_strategy.MeasurementEnd(_frameCount, false))
        {
            end = EndWith(0, _lines.Count - 1);
            _cuts.Clear();
        }
        else if (objectFinished && _strategy.MeasurementEnd(_frameCount, true))
        {
            end = EndWith(finished!.Start, finished.End);
        }

        LetGoOfUnneededLines(end.MeasurementEnded);
        return end;
    }

    /// <summary>
    /// Ends the running measurement with the lines held so far: all since the last end, or those
    /// from the start of the first unfinished object. Not ended when none are held.
    /// </summary>
    public MeasurementEndInformation EndMeasurement()
    {
        int start = _endsByLength || _cuts.Count == 0 ? 0 : _cuts.Min(c => c.Start);
        var end = _lines.Count > start ? EndWith(start, _lines.Count - 1) : NotEnded;
        _cuts.Clear();
        LetGoOfUnneededLines(true);
        return end;
    }

    private int SamplePixels(RtFrameStack frameStack)
    {
        int width = frameStack.CameraFrame!.Columns.Value;
        if (_detection == null)
        {
            return width;
        }

        _line.UpdateSizeAndReset(width);
        _detection.PixelCountWithSampleInLine(frameStack, _line);
        return _line.Values.Count(v => v);
    }

    private void Hold(RtFrameStack frameStack)
    {
        frameStack.Lock();
        _lines.Add((frameStack, frameStack.FrameNumber));
    }

    private MeasurementEndInformation EndWith(int start, int end)
    {
        var frames = new RtFrameStackList(end - start + 1);
        for (int i = start; i <= end; i++)
        {
            frames.Add(_lines[i].Stack);
        }

        _frameCount = 0;
        return new MeasurementEndInformation(true, frames,
            new SpatialRectangleObject(0, 0, frames[0].CameraFrame!.Columns.Value, frames.Count), _lines[start].FrameNumber);
    }

    /// <summary>
    /// Lets go of the lines before the first unfinished object; while a measurement that ends by
    /// length runs, all are kept.
    /// </summary>
    private void LetGoOfUnneededLines(bool ended)
    {
        int keepFrom = _cuts.Count > 0 ? _cuts.Min(c => c.Start) : _lines.Count;
        if (_endsByLength && !ended)
        {
            keepFrom = 0;
        }

        for (int i = 0; i < keepFrom; i++)
        {
            _lines[i].Stack.UnlockAndReleaseIfNoUsage();
        }
        _lines.RemoveRange(0, keepFrom);
        foreach (var cut in _cuts)
        {
            cut.Start -= keepFrom;
            cut.End -= keepFrom;
        }
    }
}
