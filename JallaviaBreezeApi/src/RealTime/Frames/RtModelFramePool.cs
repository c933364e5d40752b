using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// Pool of the model frames of one analyse, one row per band name.
/// </summary>
public class RtModelFramePool : RtFramePool
{
    private readonly Analyse _analyse;
    private readonly RtModelFrame.ModelFrameType _type;

    public RtModelFramePool(LineWidth lineWidth, int blocks, Analyse analyse, BandNames bandNames,
        RtModelFrame.ModelFrameType type, int maxFrames)
        : base(bandNames.ToBandCount(), lineWidth, bandNames, blocks, maxFrames)
    {
        _analyse = analyse;
        _type = type;
    }

    /// <summary>
    /// One class row named by the analyse uid.
    /// </summary>
    public static RtModelFramePool FromClassification(LineWidth lineWidth, int blocks, Analyse analyse)
    {
        return new RtModelFramePool(lineWidth, blocks, analyse, new BandNames(analyse.Uid),
            RtModelFrame.ModelFrameType.Classification, 300);
    }

    protected override RtFrame CreateFrame(BandCount frameRows, LineWidth frameColumns, BandNames bandNames, int blocks)
    {
        return new RtModelFrame(_analyse, bandNames, frameColumns, blocks, _type);
    }

    public new RtModelFrame Frame(int chunk) => (RtModelFrame)base.Frame(chunk);
}
