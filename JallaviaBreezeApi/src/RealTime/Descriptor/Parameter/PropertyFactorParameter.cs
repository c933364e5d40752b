using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// Id of the sibling descriptor node whose value a descriptor reads from the sample's
    /// descriptor holder.
    /// </summary>
    public class PropertyFactorParameter : IdParameter
    {
        public PropertyFactorParameter(string name) : base(name)
        {
        }

        public string Node => Id;
    }
}
