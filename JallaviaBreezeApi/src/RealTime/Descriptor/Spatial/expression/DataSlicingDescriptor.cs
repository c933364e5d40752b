/*
 * Assigns each sample to a numbered slice of another descriptor's value. Init takes the slice list
 * from the module holder and the source node uid from the id parameter. Perform looks up that
 * source value in the sample and returns the one-based index of the first slice containing it. The
 * result is reported against the analysis's category factor.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.RealTime.Holder.Method;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public class DataSlicingDescriptor : AbstractDescriptor
{
    private readonly AnalyseParameter _analyseParameter;
    private readonly PropertyFactorParameter _idParameter;

    private PlsPredClassificationDescriptor.PixelClassification _pixelClassification;
    private string _nodeUid;
    /// <summary>
    /// Each slice is tested with From inclusive and To exclusive, in list order.
    /// </summary>
    private List<RtDataSlicingClassificationModuleHolder.DataSlices> _slices;

    public DataSlicingDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", null));
        AddParameter(_idParameter = new PropertyFactorParameter("id"));
        AddParameter(new TextParameter("dataslicing", ""));
        AddOutput("value");
    }

    public override Analyse Analyse => _analyseParameter.Analyse;
    
    /// <summary>
    /// Every output index maps to the analysis's category factor.
    /// </summary>
    public override Factor Factor(int index)
    {
        return Analyse.CategoryFactor;
    }
    public override bool CalculatePixel => true;

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _pixelClassification = new PlsPredClassificationDescriptor.PixelClassification(Analyse,
            Analyse.CategoryFactor, new[] { 1f }, true);
        _nodeUid = _idParameter.Node;
        // The cast throws InvalidCastException when the holder is not an
        // RtDataSlicingClassificationModuleHolder.
        _slices = ((RtDataSlicingClassificationModuleHolder)Holder).Slices;
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var value = sample.DescriptorHolder[_nodeUid];
        // 0 means no slice matched. With slices [0,10) and [10,20), a value of 10 gives 2 and a
        // value of 25 gives 0.
        float res = 0;
        for (var i = 0; i < _slices.Count; i++)
        {
            var c = _slices[i];
            if (value >= c.From && value < c.To)
            {
                // The first match wins, so overlapping slices resolve to the earlier one.
                res = i + 1;
                break;
            }
        }

        return new[] { res };
    }

    public class DataSlicingDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DataSlicingDescriptor(this);
        }

        public override string Name => "DataSlicing";
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Radius);
    }
}
