using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Variable
{
    /// <summary>
    /// Shows the saturated bands of the raw frame. A raw value is brought back to the sensor signal
    /// with (raw - min) * scale + min (min and scale frames from the camera header or dark
    /// reference) and is saturated at the max signal. Without perBand, a pixel with any saturated
    /// band gets the top colour of the scale; with perBand, the share of saturated bands picks the
    /// colour. Unsaturated pixels show the gray behind them.
    /// </summary>
    public class RtSaturationVariable : RtBasicVariable
    {
        private readonly float _maxSignal;
        private readonly RtFrame _scaleFrame;
        private readonly RtFrame _minFrame;
        private readonly bool _perBand;

        public RtSaturationVariable(RtModuleHolder holder, MaxSignal maxSignal, RtFrame scaleFrame, RtFrame minFrame,
            string name, bool perBand = false) : base(holder, name, [0, 1])
        {
            _maxSignal = maxSignal.Value;
            _scaleFrame = scaleFrame;
            _minFrame = minFrame;
            _perBand = perBand;
        }

        public override bool Model => true;

        private int SaturatedBands(Matrix<float> raw, int x, int block)
        {
            var scale = _scaleFrame.GetMatrix(block);
            var min = _minFrame.GetMatrix(block);
            int saturated = 0;
            for (int w = 0; w < raw.RowCount; w++)
            {
                float m = w < min.Rows ? min[w, x] : 0;
                float s = w < scale.Rows ? scale[w, x] : 1;
                if ((raw[w, x] - m) * s + m >= _maxSignal)
                {
                    saturated++;
                }
            }
            return saturated;
        }

        public override byte[] GetValue(Matrix<float> matrix, int x, byte[][] colorIndex, byte alpha, BlockInfo blockInfo)
        {
            int saturated = SaturatedBands(matrix, x, blockInfo.Block);
            if (saturated == 0)
            {
                return Gray(alpha);
            }
            float share = _perBand ? (float)saturated / matrix.RowCount : 1f;
            return Blend(colorIndex[(int)(share * (colorIndex.Length - 1))], byte.MaxValue);
        }
    }
}
