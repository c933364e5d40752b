/*
 * Gives each chunk one frame, made at construction, and builds new frames for every chunk when
 * Optimize narrows the bands.
 */
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// One frame per chunk, handed out again for every line of that chunk; releasing does nothing.
/// </summary>
public class RtFramePoolFixed : RtFramePool
{
    private RtFrame[] _frames;

    /// <summary>
    /// Passing 0 as maxFrames means the base idle pool never keeps a frame.
    /// </summary>
    public RtFramePoolFixed(BandCount bandCount, LineWidth lineWidth, BandNames bandNames, int chunks, int blocks)
        : base(bandCount, lineWidth, bandNames, blocks, 0)
    {
        _frames = CreateFrames(chunks);
    }

    private RtFrame[] CreateFrames(int chunks)
    {
        var frames = new RtFrame[chunks];
        for (int i = 0; i < chunks; i++)
        {
            // Frames are made without the base's NewFrame, so their ReuseQueue stays null.
            frames[i] = CreateFrame(_bandCount, _lineWidth, _bandNames, _blocks);
        }
        return frames;
    }

    public override RtFrame Frame(int chunk) => _frames[chunk];

    public override void Optimize(int[] optimizedIncIdxArray)
    {
        base.Optimize(optimizedIncIdxArray);
        // This must come after base.Optimize so the new frames get the narrowed band count and
        // names.
        _frames = CreateFrames(_frames.Length);
    }
}
