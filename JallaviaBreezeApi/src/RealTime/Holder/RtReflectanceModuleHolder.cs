/*
 * Converts raw frames to reflectance with the same `AbstractRadRefModuleHolder` setup as the
 * radiance holder, but named "Reflectance". It differs from the radiance holder in its conversion
 * target and in its module, which also receives the max-value check, baseline offset and
 * conversion target.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <summary>
    /// Converts raw frames to reflectance with the dark and white references; the absorbance
    /// holder, when there is one, works on its result.
    /// </summary>
    public sealed class RtReflectanceModuleHolder(BandCount frameRows, LineWidth frameColumns, BandNames bandNames,
        MaxSignal maxSignal, WorkflowInfo workflowInfo, ReferenceHandler referenceHandler, int chunks, int blocks,
        bool keepFramesInPool, RtWorkflow workflow, IntegrationTimes integrationTimes)
        : AbstractRadRefModuleHolder(frameRows, frameColumns, bandNames, maxSignal, workflowInfo, referenceHandler, chunks,
            blocks, keepFramesInPool, workflow, integrationTimes, null, true, "Reflectance")
    {
        /// <summary>
        /// Tells the base class the conversion target is reflectance.
        /// </summary>
        protected override RtWorkflow.ReferenceConvertTo ConvertTo() => RtWorkflow.ReferenceConvertTo.Reflectance;

        /// <summary>
        /// Unlike the radiance holder, every argument is passed through to `ReflectanceRtModule`,
        /// including `baseLineOffset`, `checkMaxValue` and `convertTo`.
        /// </summary>
        protected override AbstractRadRefRtModule CreateRtModule(ValueCorrectionPixels valueCorrectionPixels,
            IntegrationTimes integrationTimes, bool checkMaxValue, int baseLineOffset,
            RtWorkflow.ReferenceConvertTo convertTo, bool useDarkRefAfter) =>
            new ReflectanceRtModule(valueCorrectionPixels, integrationTimes, baseLineOffset, checkMaxValue, convertTo, useDarkRefAfter);
    }
}
