using System.Globalization;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Worker;

namespace Jallavia.Breeze.Api.Util.Variable
{
    /// <summary>
    /// The class of each pixel (row 0 of a classification result), drawn in the colour of its
    /// class; pixels of no known class show the gray behind them.
    /// </summary>
    public class RtCategoryVariable : RtBasicVariable
    {
        private readonly CategoryFactor _factor;
        private readonly byte[]?[] _colors;

        public RtCategoryVariable(RtModuleHolder holder, CategoryFactor factor)
            : base(holder, factor.Name, [0, Math.Max(1, factor.MaxSize() - 1)])
        {
            _factor = factor;
            _colors = new byte[]?[Math.Max(0, factor.MaxSize())];
            foreach (var cls in factor.AllClasses())
            {
                _colors[cls.ValueIdx] = ParseColor(cls.Color);
            }
        }

        public override string NameAndId => Name + "#" + _factor.Uid;

        public override bool Model => true;

        public override byte[] GetValue(Matrix<float> matrix, int x, byte[][] colorIndex, byte alpha, BlockInfo blockInfo)
        {
            int cls = (int)matrix[0, x];
            var color = cls > 0 && cls < _colors.Length ? _colors[cls] : null;
            return color != null ? Blend(color, alpha) : Gray(alpha);
        }

        /// <summary>
        /// "#RRGGBB" to {r, g, b}; anything else gives gray.
        /// </summary>
        private static byte[] ParseColor(string color)
        {
            if (color.Length == 7 && color[0] == '#' &&
                int.TryParse(color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            {
                return [(byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb];
            }
            return [128, 128, 128];
        }
    }
}
