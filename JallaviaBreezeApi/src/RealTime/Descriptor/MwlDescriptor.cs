using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Usgs;
using Jallavia.Breeze.Api.Util.Image;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Minimum wavelength mapping: the wavelength and depth of the deepest point of the absorption
/// feature between "from" and "to" (nm) in the sample's average profile, after removing a straight
/// continuum between the two ends.
/// </summary>
public class MwlDescriptor : AbstractDescriptor
{
    private readonly NumberParameter _fromParameter;
    private readonly NumberParameter _toParameter;
    private float[] _wavelengths = [];
    private int _first;
    private int _last;

    public MwlDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_fromParameter = new NumberParameter("from", 2100));
        AddParameter(_toParameter = new NumberParameter("to", 2300));
        AddOutput("wavelength");
        AddOutput("depth");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _wavelengths = BandNames.ToFloatArray();
        (_first, _last) = BandRange(_wavelengths, _fromParameter.GetValueFloat(), _toParameter.GetValueFloat());
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var profile = sample.SamplePath.GetAverageProfile();
        if (profile == null)
        {
            return null;
        }
        var (position, depth) = DeepestPoint(profile, _first, _last);
        return [_wavelengths[position], depth];
    }

    /// <summary>
    /// The first band at or above from and the last at or below to.
    /// </summary>
    public static (int First, int Last) BandRange(float[] wavelengths, float from, float to)
    {
        var first = Array.FindIndex(wavelengths, w => w >= from);
        var last = Array.FindLastIndex(wavelengths, w => w <= to);
        if (first < 0 || last <= first)
        {
            throw new ErrorHandling.CodedException(ErrorHandling.CodedMessage.ParameterError,
                $"No absorption feature between {from} and {to}");
        }
        return (first, last);
    }

    /// <summary>
    /// The band of the lowest continuum-removed value between first and last and its depth
    /// (1 minus that value).
    /// </summary>
    public static (int Position, float Depth) DeepestPoint(float[] profile, int first, int last)
    {
        var removed = CreateVector.Dense<float>(last - first + 1);
        ContinuumRemoval.RemoveContinuum(CreateMatrix.Dense(profile.Length, 1, profile), first, last, removed);
        var min = removed.MinimumIndex();
        return (first + min, 1 - removed[min]);
    }

    public class MwlDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new MwlDescriptor(this);
        public override string Name => "Mwl";
    }
}
