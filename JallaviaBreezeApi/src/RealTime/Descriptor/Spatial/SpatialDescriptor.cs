using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;

/// <summary>
/// The spatial measures of the object, one output per unit, in the units of its resolution.
/// </summary>
public partial class SpatialDescriptor : AbstractDescriptor
{
    public SpatialDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        foreach (var unit in Unit.Values)
        {
            AddOutput(unit.Name);
        }
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var values = new float[Unit.Values.Count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = Unit.Values[i].GetValue(spatialObject);
        }
        return values;
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        AddModes(modes, Unit.Values);
    }

    /// <summary>
    /// Adds the object modes the units are computed in: count and bounding box come with the
    /// normal analysis.
    /// </summary>
    public static void AddModes(ISet<ObjectMode> modes, IEnumerable<Unit> units)
    {
        if (units.Any())
        {
            modes.Add(ObjectMode.Normal);
        }
    }

    public class SpatialDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new SpatialDescriptor(this);
        public override string Name => "SpatialDescriptor";
    }
}
