/*
 * Adds a constructor that keeps the whole analyse as well as its uid; frames made with the
 * uid-only constructor leave Analyse null.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public partial class RtModelFrame
{
    public RtModelFrame(Analyse analyse, BandNames bandNames, LineWidth columns, int blocks, ModelFrameType type)
        : this(analyse.Uid, bandNames, columns, blocks, type)
    {
        Analyse = analyse;
    }

    public Analyse? Analyse { get; }
}
