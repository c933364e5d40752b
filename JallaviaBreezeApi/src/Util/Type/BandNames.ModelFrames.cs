using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.Util.Type;

public partial class BandNames
{
    /// <summary>
    /// The bands of the first stack's model frames in order, named "analyseUid_factorUid"; with
    /// realName the factor's name instead, where the frame's analysis has that factor.
    /// </summary>
    public static BandNames FromModelFrames(RtFrameStackList frameStackList, bool realName) =>
        new(frameStackList[0].ModelFrames.SelectMany(frame => frame.BandNames.Select(name =>
            realName && frame.Analyse?.GetFactor(name[(name.IndexOf('_') + 1)..]) is { } factor ? factor.Name : name)));
}
