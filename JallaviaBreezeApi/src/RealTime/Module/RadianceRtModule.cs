/*
 * Converts raw frames to radiance. The shared reference base class processes the block first. Each
 * value is then scaled in place by the matching block of the reference frame's reciprocal matrix
 * and, when present, by an adjustment matrix, before the base data check runs without a
 * maximum-value limit.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Entry.Workflows;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Radiance Real-Time Circuit Module.
    /// Converts raw graw data to radiance using white and dark references
    /// </summary>
    public class RadianceRtModule : AbstractRadRefRtModule
    {
        public RadianceRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes integrationTime = null, bool useDarkRefAfter = false) :
            base(valueCorrectionPixels, integrationTime, RtWorkflow.ReferenceConvertTo.Radiance, useDarkRefAfter) { }

        public RadianceRtModule(RefFrame refFrame) : base(refFrame) { }
        public override void Apply(FloatMatrix xMatrix, int block)
        {
            base.Apply(xMatrix, block);

            var matrix = xMatrix.Matrix;
            // Passing matrix as the result makes the element-wise product overwrite the input
            // block in place.
            matrix.PointwiseMultiply(_refFrame.OneDivAbsRefFrame.GetMatrix(block).Matrix, matrix);
            var tempMatrix = _refFrame.TempAdjustmentMatrix;
            if (tempMatrix != null)
                matrix.PointwiseMultiply(tempMatrix.GetMatrix(block).Matrix, matrix);

            base.CheckData(xMatrix, block, false);
        }

        public override string ToString()
        {
            return "Radiance";
        }
    }
}
