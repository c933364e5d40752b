/*
 * Stores a factor as its Uid text and turns it back into a Factor through the current analyse of
 * the descriptor given to the constructor.
 */
using Jallavia.Breeze.Api.Entry.Factors;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class AnalyseFactorParameter : TextParameter
    {
        private readonly AbstractDescriptor _descriptor;

        public AnalyseFactorParameter(string name, AbstractDescriptor descriptor) : base(
            name, "id")
        {
            _descriptor = descriptor;
        }

        public override object ValueObj => Factor;

        /// <summary>
        /// Resolved on every read, so the result follows the analyse the descriptor holds at that
        /// moment, and it is null when the descriptor has no analyse.
        /// </summary>
        public Factor? Factor => _descriptor.Analyse?.GetFactor(ValueStr);

        public override bool SetValue(object value)
        {
            ValueStr = ((Factor)value).Uid;
            return (true);
        }


    }
}
