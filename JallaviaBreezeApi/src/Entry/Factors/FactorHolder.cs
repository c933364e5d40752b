namespace Jallavia.Breeze.Api.Entry.Factors
{
    /// <summary>
    /// The factors in model output order: the category first, then the properties.
    /// </summary>
    public class FactorHolder : List<Factor>
    {
        public int GetFactorIndex(Factor factor) => IndexOf(factor);
    }
}
