using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public partial class SpatialObjectList
{
    /// <summary>
    /// Called for each sample made from an object of the list, for lists that know more of their
    /// objects than the pixels (e.g. their class); the plain list adds nothing.
    /// </summary>
    public virtual void Init(Sample sample)
    {
    }
}
