using Jallavia.Breeze.Api.Entry.Analyses;

namespace Jallavia.Breeze.Api.RealTime.Frames;

public partial class RtFrameStack
{
    /// <exception cref="ModelNotFoundException">The stack has no model frame of the analyse and
    /// throwIfMissing is set; otherwise null is returned.</exception>
    public RtModelFrame? ModelFrame(Analyse analyse, bool throwIfMissing = true)
    {
        return ModelFrame(analyse.Uid) ?? (throwIfMissing ? throw new ModelNotFoundException(analyse.Uid) : null);
    }
}
