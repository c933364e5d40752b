using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.Entry.Factors.Category
{
    public partial class CategoryFactor
    {
        /// <summary>
        /// The name of the sample's class, empty when it has none.
        /// </summary>
        public override string GetStringValue(Sample sample) =>
            sample.SampleValues.GetValue(this) is { } index ? GetClass((int)index)?.Name ?? "" : "";
    }
}
