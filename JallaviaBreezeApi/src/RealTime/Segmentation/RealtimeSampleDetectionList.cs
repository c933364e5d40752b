/*
 * Combines several segmentation detectors into one that marks a sample pixel when any of them
 * marks it. The constructor takes the smallest MinArea and largest Overlap of the members.
 * PixelCountWithSampleInLine runs the detectors in list order over the same frame stack and merges
 * later results into the caller's line through one reusable scratch line.
 */
using SkiaSharp;
using OpenCvSharp;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Strategy;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class RealtimeSampleDetectionList : IRealtimeSampleDetectionSegmentation
{
    private readonly List<IRealtimeSampleDetectionSegmentation> list;
    private readonly int overlap;
    /// <summary>
    /// Scratch line that is resized and reset before each use; because it is per-instance state,
    /// one instance must not run on two threads at once.
    /// </summary>
    private readonly SampleInLine localLine = new SampleInLine(0);

    /// <summary>
    /// Starts at int.MaxValue and overlap starts at 0, so an empty list reports MinArea
    /// int.MaxValue and Overlap 0, and a negative member Overlap never pulls Overlap below 0.
    /// </summary>
    private readonly int minArea = int.MaxValue;

    public RealtimeSampleDetectionList(List<IRealtimeSampleDetectionSegmentation> list)
    {
        this.list = list;
        foreach (var seg in list)
        {
            minArea = Math.Min(minArea, seg.MinArea);
            overlap = Math.Max(overlap, seg.Overlap);
        }
    }

    public int MinArea { get { return minArea; } }

    public int Overlap { get { return overlap; } }

    public IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(Jallavia.Breeze.Api.Entry.Workflows.WorkflowInfo workflowInfo, Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode node)
    {
        // A new instance with cloned detectors is returned, so every caller gets its own localLine.
        return new RealtimeSampleDetectionList(list.Select(seg => seg.CreateCloneForThreadSafety(workflowInfo, node)).ToList());
    }

    public void PixelCountWithSampleInLine(Jallavia.Breeze.Api.RealTime.Frames.RtFrameStack frameStack, SampleInLine line)
    {
        for (var i = 0; i < list.Count; i++)
        {
            // The first detector writes straight into line; each later one fills the scratch line,
            // whose true entries are OR-ed in, so after the first pass values only go from false
            // to true.
            if (i == 0)
            {
                list[i].PixelCountWithSampleInLine(frameStack, line);
            }
            else
            {
                localLine.UpdateSizeAndReset(line.Size);
                list[i].PixelCountWithSampleInLine(frameStack, localLine);
                for (int j = 0; j < line.Values.Length; j++)
                {
                    if (!line.Values[j] && localLine.Values[j])
                    {
                        line[j] = true;
                    }
                }
            }
        }
    }
}
