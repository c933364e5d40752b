/*
 * Groups the base area's pixels by the depth of their line, floor(depth / interval), into one
 * object per interval that has pixels. The objects come out ordered by that key from shallow to
 * deep, and each is analysed with ObjectModes before it is listed.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Splits the base area into one object per depth interval of "interval" metres, counted from
/// depth 0, e.g. 1 gives the parts in [12, 13), [13, 14) and so on.
/// </summary>
public class DepthIntervalSegmentation : AbstractSegmentation
{
    private readonly NumberParameter _intervalParameter;

    public DepthIntervalSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_intervalParameter = new NumberParameter("interval", 1));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var interval = _intervalParameter.GetValue();
        // Sorted by key so that the output runs by depth. An object's id is the order in which its
        // interval was first met, which need not follow the key.
        var parts = new SortedDictionary<long, IdentifiedObject>();
        baseArea.ForEveryPixel((x, y) =>
        {
            // E.g. interval 0.5 and depth 1.3: 1.3 / 0.5 = 2.6, floored to key 2, the part [1.0,
            // 1.5).
            var key = (long)Math.Floor(DepthDescriptor.Depth(framesAndRefs.Measurement, y, baseArea.Resolution) / interval);
            if (!parts.TryGetValue(key, out var part)) parts[key] = part = new IdentifiedObject(parts.Count);
            part.Add(x, y);
        });
        var objectList = new SpatialObjectList();
        foreach (var part in parts.Values)
        {
            part.AnalyseObject(ObjectModes);
            objectList.Add(part);
        }
        return objectList;
    }

    public class DepthIntervalSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new DepthIntervalSegmentation(this);
        public override string Name => "DepthIntervalSegmentation";
    }
}
