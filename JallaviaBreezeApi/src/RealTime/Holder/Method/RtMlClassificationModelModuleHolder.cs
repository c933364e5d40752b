/*
 * Sets up a real-time classification holder whose per-block work goes to an RtMlOperation built
 * with the classification model type. The constructor fills PreProcessingModules from the model's
 * Forward setup list and hands that same list to the operation, which runs it on each block before
 * the model. PoolNewFrame updates the segmentation for the chunk before the base class pools the
 * frame, and ApplyLocal forwards every block to the operation.
 */
using System.Collections.Generic;
using System.Globalization;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtMlClassificationModelModuleHolder : RtClassificationModelModuleHolder
{
    private readonly RtMlOperation _RtMlOperation;

    public RtMlClassificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter,
        BandCount frameRows, LineWidth frameColumns, BandNames rowsBandNames, int blocks,
        SegmentationList segmentations,
        bool? useHardwareAcceleration, int numberOfThreads) : base(analyse, modelParameter, frameRows, frameColumns,
        rowsBandNames, blocks)
    {
        // Adds the model's Forward modules to the list that the operation runs on every block
        // before the model.
        RtModelHolderHelper.AddModulesFromSetupList(modelParameter.Model.Forward, PreProcessingModules, blocks);
        // A null useHardwareAcceleration counts as false; the operation creates one model instance
        // per thread.
        _RtMlOperation = new RtMlOperation(segmentations, modelParameter, PreProcessingModules,
            _preProcessingFrame.MaxBlockColumns, IncIdxArray.Length, numberOfThreads,
            useHardwareAcceleration.GetValueOrDefault(), MlRtModule.ModelType.Classification);

        var categoryFactor = analyse.CategoryFactor;
        RealtimeVariables.Add(new RtCategoryVariable(this, categoryFactor));
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
        RtModelParameters modelParameter)
    {
        // One band name per model, in the order of modelParameter.Models.
        var cnames = new List<string>();
        foreach (var model in modelParameter.Models)
        {
            cnames.Add(model.Name);
        }

        return cnames;
    }

    public string CutOffLow
    {
        // Formatted with the invariant culture, so 0.5 reads "0.5" on every locale.
        get => _RtMlOperation.ConfidenseLevel.ToString(CultureInfo.InvariantCulture);
        set
        {
            _RtMlOperation.ConfidenseLevel = value.ToNumberFloat();
        }
    }

    public string CutOffHigh
    {
        // The upper cut-off is fixed at "1", and assignments to it are ignored.
        get => "1";
        set { }
    }

    public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
    {
        _RtMlOperation.NewLine(frameStack, chunk);
        base.PoolNewFrame(frameStack, frame, chunk, blocks);
    }

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
        BlockInfo blockInfo)
    {
        _RtMlOperation.Apply(preProcessingFrame, resultFrame, blockInfo);
    }

    public override void Dispose()
    {
        base.Dispose();
        _RtMlOperation.Dispose();
    }

    public override bool SupportsHierarchy => false;
}
