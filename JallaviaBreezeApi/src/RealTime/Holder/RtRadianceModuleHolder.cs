/*
 * Converts raw frames to radiance by handing every constructor argument to
 * `AbstractRadRefModuleHolder`, fixing the remaining three base arguments and naming the holder
 * "Radiance". The holder chooses only the conversion target and the module that does the work.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <summary>
    /// Converts raw frames to radiance with the dark reference and the radiance calibration frame.
    /// </summary>
    public sealed class RtRadianceModuleHolder(BandCount frameRows, LineWidth frameColumns, BandNames bandNames,
        MaxSignal maxSignal, WorkflowInfo workflowInfo, ReferenceHandler referenceHandler, int chunks, int blocks,
        bool keepFramesInPool, RtWorkflow workflow, IntegrationTimes integrationTimes)
        : AbstractRadRefModuleHolder(frameRows, frameColumns, bandNames, maxSignal, workflowInfo, referenceHandler, chunks,
            blocks, keepFramesInPool, workflow, integrationTimes, null, true, "Radiance")
    {
        /// <summary>
        /// Tells the base class the conversion target is radiance.
        /// </summary>
        protected override RtWorkflow.ReferenceConvertTo ConvertTo() => RtWorkflow.ReferenceConvertTo.Radiance;

        /// <summary>
        /// Only the correction pixels, integration times and dark-reference flag reach
        /// `RadianceRtModule`. `checkMaxValue`, `baseLineOffset` and `convertTo` are accepted but
        /// not passed on.
        /// </summary>
        protected override AbstractRadRefRtModule CreateRtModule(ValueCorrectionPixels valueCorrectionPixels,
            IntegrationTimes integrationTimes, bool checkMaxValue, int baseLineOffset,
            RtWorkflow.ReferenceConvertTo convertTo, bool useDarkRefAfter) =>
            new RadianceRtModule(valueCorrectionPixels, integrationTimes, useDarkRefAfter);
    }
}
