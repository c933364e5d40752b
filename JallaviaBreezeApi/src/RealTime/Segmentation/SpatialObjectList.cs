using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// The objects a segmentation found in one area.
/// </summary>
public partial class SpatialObjectList : List<ISpatialObject>
{
    public SpatialObjectList()
    {
    }

    public SpatialObjectList(IEnumerable<ISpatialObject> objects) : base(objects)
    {
    }
}
