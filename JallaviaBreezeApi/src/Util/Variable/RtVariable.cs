/*
 * Draws one predicted property: the base GetValue reads row _index of the result matrix and scales
 * it over [min, max] into the colour scale; the shorter constructor takes the name and range from
 * the factor.
 */
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime;

namespace Jallavia.Breeze.Api.Util.Variable
{
    /// <summary>
    /// A predicted property: row index of the holder's result frame, over the property's range.
    /// </summary>
    public class RtVariable : RtBasicVariable
    {
        private readonly PropertyFactor _factor;
        private readonly int _index;

        public RtVariable(RtModuleHolder holder, PropertyFactor factor, string name, int index, float min, float max)
            : base(holder, name, [min, max])
        {
            _factor = factor;
            _index = index;
        }

        public RtVariable(RtModuleHolder holder, PropertyFactor factor, int index)
            : this(holder, factor, factor.Name, index, factor.Min, factor.Max)
        {
        }

        /// <summary>
        /// Appends the factor's Uid after '#', unlike the base, which gives the name alone.
        /// </summary>
        public override string NameAndId => Name + "#" + _factor.Uid;

        public override bool Model => true;

        /// <summary>
        /// Replaces the base row 0, so GetValue reads matrix[_index, x].
        /// </summary>
        public override int Row => _index;
    }
}
