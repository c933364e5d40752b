/*
 * Converts raw frames to reflectance, or to the conversion target given to the constructor,
 * through the shared reference base class. Each value is then scaled in place by the reference
 * frame's reciprocal block and an optional adjustment block. The data check runs next, and only
 * after it are values multiplied by the baseline offset when that offset is positive.
 */
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Entry.Workflows;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Reflectance Real-Time Circuit Module.
    /// Converts raw graw data to Reflectance using white and dark references
    /// </summary>
    public class ReflectanceRtModule : AbstractRadRefRtModule
    {
        private readonly int _baseLineOffset;
        private readonly bool _checkMaxValue;

        public ReflectanceRtModule(ValueCorrectionPixels valueCorrectionPixels, IntegrationTimes integrationTime = null, int baseLineOffset = 0, bool checkMaxValue = true, RtWorkflow.ReferenceConvertTo convertTo = RtWorkflow.ReferenceConvertTo.Reflectance, bool useDarkRefAfter = false) :
            base(valueCorrectionPixels, integrationTime, convertTo, useDarkRefAfter)
        {
            _baseLineOffset = baseLineOffset;
            _checkMaxValue = checkMaxValue;
        }

        /// <summary>
        /// Built this way, the offset stays 0 and the maximum check is off, since both readonly
        /// fields keep their defaults.
        /// </summary>
        public ReflectanceRtModule(RefFrame refFrame) : base(refFrame) { }

        public override void Apply(FloatMatrix xMatrix, int block)
        {
            base.Apply(xMatrix, block);

            var matrix = xMatrix.Matrix;
            // Without a reciprocal frame, both scalings are skipped and the base result goes
            // straight to the check.
            if (_refFrame.OneDivAbsRefFrame != null)
            {
                matrix.PointwiseMultiply(_refFrame.OneDivAbsRefFrame.GetMatrix(block).Matrix, matrix);
                var tempMatrix = _refFrame.TempAdjustmentMatrix;
                if (tempMatrix != null)
                    matrix.PointwiseMultiply(tempMatrix.GetMatrix(block).Matrix, matrix);
            }

            CheckData(xMatrix, block, _checkMaxValue);

            // The check sees unscaled values; an offset of 10000 turns 0.5 into 5000 only
            // afterwards.
            if (_baseLineOffset > 0)
                matrix.Multiply(_baseLineOffset, matrix);
        }

        public override string ToString()
        {
            return "Reflectance";
        }
    }
}
