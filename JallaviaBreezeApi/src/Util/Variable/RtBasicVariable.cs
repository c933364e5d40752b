using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;

namespace Jallavia.Breeze.Api.Util.Variable
{
    /// <summary>
    /// A value a holder offers for display: the rows of the holder's result frame, turned into
    /// bytes over a min to max range (a range of 2 * n values gives each of n channels its own).
    /// </summary>
    public class RtBasicVariable
    {
        [ThreadStatic] private static byte[]? _color;

        private float[] _range;

        public RtBasicVariable(RtModuleHolder holder, string name, float[] range, bool square = false)
        {
            Holder = holder;
            Name = name;
            _range = range;
            Square = square;
        }

        public RtModuleHolder Holder { get; }

        public string Name { get; }

        public virtual string NameAndId => Name;

        /// <summary>
        /// Model variables are drawn through the colour scale, the others from their own bands.
        /// </summary>
        public virtual bool Model => false;

        /// <summary>
        /// Draws the square root of the scaled value, which brightens dark images.
        /// </summary>
        public bool Square { get; set; }

        private float Min(int channel = 0) => _range[RangeIndex(channel)];

        private float Max(int channel = 0) => _range[RangeIndex(channel) + 1];

        private int RangeIndex(int channel) => _range.Length >= 2 * (channel + 1) ? 2 * channel : 0;

        public void UpdateMinMax(float[] minMax)
        {
            _range = minMax;
        }

        public virtual RtFrame GetResultFrame(RtFrameStack frameStack) => Holder.GetResultFrame(frameStack)!;

        /// <returns>The value scaled from the channel's range to 0..255, clamped.</returns>
        public byte GetValue(float value, int channel = 0)
        {
            float scaled = Scale(value, channel);
            if (Square)
            {
                scaled = MathF.Sqrt(scaled);
            }
            return (byte)(scaled * 255f + 0.5f);
        }

        /// <returns>The value scaled from the channel's range to 0..1, clamped; NaN gives 0.</returns>
        protected float Scale(float value, int channel = 0)
        {
            float min = Min(channel);
            float width = Max(channel) - min;
            float scaled = width != 0 ? (value - min) / width : 0;
            return scaled > 0 ? Math.Min(scaled, 1f) : 0;
        }

        /// <summary>
        /// The colour of pixel x: row Row of the result through the colour scale, darkened by alpha
        /// (the gray of the image behind it; 255 draws the plain colour).
        /// </summary>
        public virtual byte[] GetValue(Matrix<float> matrix, int x, byte[][] colorIndex, byte alpha, BlockInfo blockInfo)
        {
            var color = colorIndex[(int)(Scale(matrix[Row, x]) * (colorIndex.Length - 1))];
            return Blend(color, alpha);
        }

        /// <summary>
        /// The row of the result frame this variable shows.
        /// </summary>
        public virtual int Row => 0;

        protected static byte[] Blend(byte[] color, byte alpha)
        {
            var result = _color ??= new byte[3];
            for (int i = 0; i < 3; i++)
            {
                result[i] = (byte)(color[i] * alpha / 255);
            }
            return result;
        }

        protected static byte[] Gray(byte alpha)
        {
            var result = _color ??= new byte[3];
            result[0] = result[1] = result[2] = alpha;
            return result;
        }

        public override string ToString() => NameAndId;
    }
}
