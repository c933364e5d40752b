using System.Globalization;
using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.Entry.Factors
{
    public abstract partial class Factor
    {
        /// <summary>
        /// The sample's value as text, empty when it has none.
        /// </summary>
        public virtual string GetStringValue(Sample sample) =>
            sample.SampleValues.GetValue(this)?.ToString(CultureInfo.InvariantCulture) ?? "";
    }
}
