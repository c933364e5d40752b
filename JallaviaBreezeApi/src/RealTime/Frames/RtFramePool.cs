using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// Hands out frames of one size for lines that are kept a while, e.g. in frame stacks waiting for
/// object identification. A released frame is handed out again; at most maxFrames idle frames are
/// kept, and a new frame is made when none is idle.
/// </summary>
public class RtFramePool
{
    private readonly RtConcurrentQueue<RtFrame> _idle;
    protected BandCount _bandCount;
    protected readonly LineWidth _lineWidth;
    protected BandNames _bandNames;
    protected readonly int _blocks;

    public RtFramePool(BandCount bandCount, LineWidth lineWidth, BandNames bandNames, int blocks, int maxFrames = 300)
    {
        _bandCount = bandCount;
        _lineWidth = lineWidth;
        _bandNames = bandNames;
        _blocks = blocks;
        _idle = new RtConcurrentQueue<RtFrame>(maxFrames, NewFrame);
    }

    private RtFrame NewFrame()
    {
        var frame = CreateFrame(_bandCount, _lineWidth, _bandNames, _blocks);
        frame.ReuseQueue = _idle;
        return frame;
    }

    protected virtual RtFrame CreateFrame(BandCount frameRows, LineWidth frameColumns, BandNames bandNames, int blocks)
    {
        return new RtFrame(frameRows, frameColumns, bandNames, blocks);
    }

    /// <summary>
    /// The chunk is not used here: any idle frame will do.
    /// </summary>
    public virtual RtFrame Frame(int chunk) => _idle.DequeueOrCreate();

    /// <summary>
    /// From now on the frames hold only the bands of optimizedIncIdxArray, in its order; idle
    /// frames of the old size are dropped.
    /// </summary>
    public virtual void Optimize(int[] optimizedIncIdxArray)
    {
        _bandCount = new BandCount(optimizedIncIdxArray.Length);
        _bandNames = _bandNames.GetPart(optimizedIncIdxArray);
        _idle.Clear();
    }

    public virtual void CleanUp() => _idle.Clear();
}
