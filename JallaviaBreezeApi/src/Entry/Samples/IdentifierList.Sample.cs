namespace Jallavia.Breeze.Api.Entry.Samples;

public partial class IdentifierList
{
    public partial class Identifier
    {
        /// <summary>
        /// The sample's value of this identifier, empty when it has none.
        /// </summary>
        public string Value(Sample sample) => sample.IdProperties.GetValue(this);
    }
}
