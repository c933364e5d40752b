using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// How a summary combines the values of child samples; the text is the operation name.
    /// </summary>
    public class SummaryParameter : TextParameter
    {
        public SummaryParameter(string name = "summary") : base(name, Summary.Sum.Name)
        {
        }

        /// <summary>
        /// Unknown text reads as Sum.
        /// </summary>
        public Summary Op => Summary.Values.FirstOrDefault(summary => summary.Name.EqualsIgnoreCase(Text)) ?? Summary.Sum;

        public override object ValueObj => Op;

        public override bool SetValue(object value)
        {
            ValueStr = value.ToString()!;
            return true;
        }

        /// <summary>
        /// Folds two values; Average sums here and the caller divides by the count.
        /// </summary>
        public sealed class Summary
        {
            public static readonly Summary Sum = new("Sum", (a, b) => a + b);
            public static readonly Summary Average = new("Average", (a, b) => a + b);
            public static readonly Summary Min = new("Min", MathF.Min);
            public static readonly Summary Max = new("Max", MathF.Max);

            public static List<Summary> Values { get; } = [Sum, Average, Min, Max];

            private readonly Func<float, float, float> _operation;

            private Summary(string name, Func<float, float, float> operation)
            {
                Name = name;
                _operation = operation;
            }

            public string Name { get; }

            public float Perform(float value1, float value2) => _operation(value1, value2);

            public override string ToString() => Name;
        }
    }
}
