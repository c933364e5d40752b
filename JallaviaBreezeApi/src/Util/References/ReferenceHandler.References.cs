using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Measure;

namespace Jallavia.Breeze.Api.Util.References;

public partial class ReferenceHandler
{
    /// <summary>
    /// The current dark and white references by camera id, as the predictor reads them.
    /// </summary>
    public RtReference References { get; } = new();

    partial void OnReferenceSet(int cameraId, ReferenceType type, SpectralReference? reference)
    {
        if (type == ReferenceType.Dark)
        {
            References.DarkReference[cameraId] = (DarkReference?)reference;
        }
        else if (type == ReferenceType.White)
        {
            References.WhiteReference[cameraId] = (WhiteReference?)reference;
        }
    }
}
