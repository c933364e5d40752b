using System.Collections;
using Jallavia.Breeze.Api.Util.Type;
using SkiaSharp;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// The frame stacks of consecutive lines, in line order. The list holds each stack from Add to
/// Clear (see RtFrameStack.UnlockAndReleaseIfNoUsage).
/// </summary>
public partial class RtFrameStackList : IEnumerable<RtFrameStack>
{
    private readonly List<RtFrameStack> _stacks;

    public RtFrameStackList()
    {
        _stacks = new List<RtFrameStack>();
    }

    public RtFrameStackList(int capacity)
    {
        _stacks = new List<RtFrameStack>(capacity);
    }

    public int Count => _stacks.Count;

    public RtFrameStack this[int index] => _stacks[index];

    public LineWidth Width => _stacks[0].ReferenceOrRawFrame?.Columns ?? _stacks[0].ModelFrames[0].Columns;

    public bool HasModelFrames => _stacks.Count > 0 && _stacks[0].HasModelFrames;

    /// <summary>
    /// The part of the lines to write when saving, e.g. an object's box; null for whole lines.
    /// </summary>
    public SKRect? BoundingBox { get; set; }

    public void Add(RtFrameStack frameStack)
    {
        frameStack.Lock();
        _stacks.Add(frameStack);
    }

    /// <summary>
    /// Lets go of the stacks without releasing their frames.
    /// </summary>
    public void Clear()
    {
        foreach (var frameStack in _stacks)
        {
            frameStack.Unlock();
        }
        _stacks.Clear();
    }

    /// <summary>
    /// Lets go of every stack, releasing the frames of those no other list holds, and empties the
    /// list.
    /// </summary>
    public void ReleaseFrameStacks()
    {
        foreach (var frameStack in _stacks)
        {
            frameStack.UnlockAndReleaseIfNoUsage();
        }
        _stacks.Clear();
    }

    public RealtimeFrameList ModelFrames(string uid) => new(_stacks.Select(s => (RtFrame)s.ModelFrame(uid)!));

    public RealtimeFrameList GetFrames(string id) => new(_stacks.Select(s => s.GetFrame(id)!));

    public RealtimeFrameList ReferenceOrRawFrameList() => new(_stacks.Select(s => s.ReferenceOrRawFrame!));

    public IEnumerator<RtFrameStack> GetEnumerator() => _stacks.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// One frame per line, in line order.
    /// </summary>
    public class RealtimeFrameList : List<RtFrame>
    {
        public RealtimeFrameList(IEnumerable<RtFrame> frames) : base(frames)
        {
        }

        public LineWidth? Width => Count > 0 ? this[0].Columns : null;

        public BandCount? BandCount => Count > 0 ? this[0].Rows : null;
    }
}
