using Jallavia.Breeze.Api.Entry.Analyses;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public partial class RtFrameStackList
{
    public RealtimeFrameList ModelFrames(Analyse analyse) => ModelFrames(analyse.Uid);

    /// <summary>
    /// The model frame of the analyse in each stack, filled into modelFrames when it has one
    /// entry per stack and into a new array otherwise.
    /// </summary>
    /// <exception cref="RtFrameStack.ModelNotFoundException">A stack has no frame of the analyse.</exception>
    public RtModelFrame[] ModelFrameArray(Analyse analyse, RtModelFrame[]? modelFrames)
    {
        if (modelFrames == null || modelFrames.Length != _stacks.Count)
        {
            modelFrames = new RtModelFrame[_stacks.Count];
        }
        for (int i = 0; i < _stacks.Count; i++)
        {
            modelFrames[i] = _stacks[i].ModelFrame(analyse)!;
        }
        return modelFrames;
    }

    /// <summary>
    /// The analyses of the first stack's model frames, in the order they were added; with
    /// classificationOnly, those whose frames hold classes.
    /// </summary>
    public List<Analyse> GetAnalysis(bool classificationOnly)
    {
        return _stacks.Count == 0
            ? new List<Analyse>()
            : _stacks[0].ModelFrames
                .Where(f => !classificationOnly || f.Type != RtModelFrame.ModelFrameType.Quantification)
                .Select(f => f.Analyse!).ToList();
    }
}
