using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Base for functions that split an area into objects; the nodes below the segmentation work on
/// each object it returns.
/// </summary>
public abstract class AbstractSegmentation : AbstractBreezeFunction
{
    protected AbstractSegmentation(AbstractSegmentationInfo info) : base(info)
    {
    }

    /// <summary>
    /// What is computed for each object found; the descriptors below add theirs in AddObjectModes.
    /// </summary>
    public ObjectModes ObjectModes { get; } = new(ObjectMode.Normal);

    /// <summary>
    /// True when the segmentation keeps the pixels its model does not mark.
    /// </summary>
    public virtual bool IsInverse => false;

    /// <summary>
    /// The objects found in baseArea; segmentationId names the objects' pool and samples.
    /// </summary>
    public abstract SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId);

    /// <summary>
    /// Whether pixel i of the line belongs to a sample; mf is the frame the segmentation reads.
    /// Segmentations that do not work per pixel keep every pixel.
    /// </summary>
    public virtual bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
    {
        return true;
    }

    /// <summary>
    /// Whether an object counts as segmented, given whether samples were found in it.
    /// </summary>
    public virtual bool Segmented(bool segmented)
    {
        return segmented;
    }

    /// <summary>
    /// Adds the modes that the enabled descriptors of this segmentation's objects need.
    /// </summary>
    public void AddObjectModes()
    {
        foreach (var descriptor in Node.GetDescriptorNodes(true, false))
        {
            descriptor.AddObjectModes(ObjectModes);
        }
    }

    /// <summary>
    /// The pixels of area that keep holds, as one analysed object with the given id; null when it
    /// holds for none.
    /// </summary>
    protected IdentifiedObject? ObjectOf(ISpatialObject area, Func<int, int, bool> keep, int id = 0)
    {
        var obj = new IdentifiedObject(id);
        area.ForEveryPixel((x, y) =>
        {
            if (keep(x, y)) obj.Add(x, y);
        });
        if (obj.Count == 0) return null;
        obj.AnalyseObject(ObjectModes);
        return obj;
    }

    /// <summary>
    /// The list of the one object ObjectOf finds, empty when it finds none.
    /// </summary>
    protected SpatialObjectList SingleObjectOf(ISpatialObject area, Func<int, int, bool> keep)
    {
        var objectList = new SpatialObjectList();
        if (ObjectOf(area, keep) is { } obj) objectList.Add(obj);
        return objectList;
    }
}
