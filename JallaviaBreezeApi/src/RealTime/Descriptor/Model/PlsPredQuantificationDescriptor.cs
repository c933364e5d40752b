/*
 * PlsPredQuantificationDescriptor is the quantification variant of PLS prediction: it adds pixel
 * and smooth parameters and ties CalculatePixel to the pixel flag. PlsPredStatisticDescriptor
 * replaces the outputs with three error measures. Its Init finds the workflow property factor
 * whose original uid matches the first factor. Its Perform updates the sample from the
 * measurement, then compares the base prediction with the sample's reference value, returning
 * three zeros when the sample has none.
 */
using System;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public class PlsPredQuantificationDescriptor : PlsPredDescriptor
{
    private readonly BoolParameter _calcPixelParameter;

    public PlsPredQuantificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_calcPixelParameter = new BoolParameter("pixel",true));
        AddParameter(new TextParameter("smooth",""));
    }

    public override bool CalculatePixel => _calcPixelParameter.ValueBool;

    public override Entry.Analyses.Analyse.ModelType ModelType => Entry.Analyses.Analyse.ModelType.Quantification;

    public class PlsPredQuantificationDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PlsPredQuantificationDescriptor(this);
        }

        public override string Name => "PlsPred";
    }
}

public sealed class PlsPredStatisticDescriptor : PlsPredQuantificationDescriptor
{
    private Entry.Factors.Factor workflowFactor;

    public PlsPredStatisticDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        // Removes the inherited "value" output so that only the three error outputs remain, in
        // this order.
        Outputs.Clear();
        AddOutput("absoluteError");
        AddOutput("relativeError");
        AddOutput("percentageError");
    }

    public override Entry.Analyses.Analyse.ModelType ModelType => Entry.Analyses.Analyse.ModelType.Quantification;

    public override void Init(Entry.Workflows.RtWorkflow? workflow, Entry.Workflows.WorkflowInfo? workflowInfo,
        Entry.Tree.FunctionTree.FunctionTreeNode? node, RtModuleHolder? holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // Matched by the first factor's OrigUidOrUid. A miss throws, so Perform never runs without
        // a reference factor.
        workflowFactor = workflow!.PropertyFactors.GetByOrigUid(Factor(0).OrigUidOrUid);
        if (workflowFactor == null)
        {
            throw new Exception("Cannot find actual workflow factor");
        }
    }

    public override float[] Perform(
        Entry.Tree.AnalysisTree.DescriptorTreeNode node,
        Entry.Samples.Sample sample,
        RtFramesAndRefs framesAndRefs,
        Util.Image.ISpatialObject spatialObject)
    {
        // Called before the value lookup below, with the current measurement and the sample.
        Entry.Measurements.ReferenceValueCopyer.SetClosest(framesAndRefs.Measurement, sample);
        var value = sample.SampleValues.GetValue(workflowFactor);
        if(value != null)
        {

            var referenceValue = value.Value;
            var absoluteError = Math.Abs(base.Perform(node, sample, framesAndRefs, spatialObject)[0] - referenceValue);
            // A zero reference divides by 1, so the relative error then equals the absolute error.
            // For example, a prediction of 12 against a reference of 10 gives 2, 0.2 and 20.
            var relativeError = absoluteError / (referenceValue == 0 ? 1 : referenceValue);
            var percentageError = relativeError * 100;
            return [absoluteError, relativeError, percentageError]; 
            
        }else
        {
            return [0, 0, 0];
        }
    }

    public class PlsPredStatisticDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PlsPredStatisticDescriptor(this);
        }

        public override string Name => "PlsPredStatistics";
    }
}
