using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

/// <summary>
/// Neural network (ANN) classification: a trained machine-learning classifier run on the CPU, one
/// model per worker thread.
/// </summary>
public class RtMlModelModuleHolder : RtMlClassificationModelModuleHolder
{
    public RtMlModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount frameRows,
        LineWidth frameColumns, BandNames rowsBandNames, int blocks, SegmentationList segmentations, int numberOfThreads)
        : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations, false,
            numberOfThreads)
    {
    }
}
