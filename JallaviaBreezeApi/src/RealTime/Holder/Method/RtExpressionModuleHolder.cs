/*
 * Evaluates a parsed function expression per pixel column for a real-time model and writes the
 * results into pooled quantification frames. The constructor sizes one expression slot per thread,
 * and Init must fill those slots before ApplyLocal runs; an empty slot makes ApplyLocal return
 * without writing. PoolNewFrame sets the segmentation for a chunk and pushes that chunk's pooled
 * frame onto the stack, and ApplyLocal then evaluates only the columns inside the sample mask.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime;
using static Jallavia.Breeze.Api.RealTime.Descriptor.FunctionDescriptor;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtExpressionModuleHolder : RtModelModuleHolder
{
    private readonly RtModelFramePool _framePool;

    private readonly SegmentationList _segmentations;

    private readonly FunctionExpression[] _expressions;

    public RtExpressionModuleHolder(
        Analyse analyse,
        RtModelParameters modelParameter,
        BandCount frameRows,
        LineWidth frameColumns,
        BandNames rowsBandNames,
        int threads,
        int blocks,
        SegmentationList segmentations)
        : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
    {
        _framePool = new(frameColumns, blocks, analyse, BandNames,
            RtModelFrame.ModelFrameType.Quantification, 300);
        _segmentations = segmentations;
        // Holds one expression per thread, indexed by BlockInfo.Thread in ApplyLocal.
        _expressions = new FunctionExpression[threads];
        // Registers a variable for the first property factor only, so analyse must have at least
        // one property factor.
        RealtimeVariables.Add(new RtVariable(this, analyse.PropertyFactors[0], 0));
    }

    public void Init(string expression, Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow workflow,
        Jallavia.Breeze.Api.Entry.Workflows.WorkflowInfo workflowInfo,
        Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode node)
    {
        // Each slot gets its own parse of the same expression, prepared against the same workflow
        // and tree node.
        for (int i = 0; i < _expressions.Length; i++)
        {
            FunctionExpressionParameter param = new();
            param.Set(expression);
            param.Prepare(workflow, workflowInfo, node);
            _expressions[i] = param.Expression;
        }
    }

    public override void PoolNewFrame(RtFrameStack frameStack, Jallavia.Breeze.Api.Frames.Frame frame, int chunk, int blocks)
    {
        _segmentations.SetFrame(frameStack, chunk);
        frameStack.AddModelFrame(_framePool.Frame(chunk));
    }

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
    {
        int thread = blockInfo.Thread;
        int block = blockInfo.Block;
        SegmentationList.SegmentationBlock sampleMask = _segmentations.IsWithinSample(preProcessingFrame, blockInfo.Chunk, thread, block);
        // Blocks with no sample pixels are left as they were in the pooled frame.
        if (sampleMask.NumberWithin <= 0) return;
        var data = preProcessingFrame.GetMatrix(block).Matrix;
        var values = resultFrame.GetMatrix(block).Data;
        var expression = _expressions[thread];
        if (expression == null) return;
        // Binds the expression to this block's frame stack before any column is evaluated.
        expression.SetFrameStack(blockInfo.FrameStack, block);
        for (int i = 0; i < data.ColumnCount; i++)
        {
            // Masked-out columns keep whatever value the pooled frame already held.
            if (!sampleMask.WithinArray[i]) continue;
            values[i] = expression.Evaluate(data, i);
        }
    }
    
    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
    {
        List<string> bandNames = new();
        // For example, analyse Uid "A" with properties "p1" and "p2" gives "A_p1" and "A_p2".
        foreach (var property in analyse.PropertyFactors) bandNames.Add(analyse.Uid + "_" + property.Uid);
        return bandNames;
    }
}
