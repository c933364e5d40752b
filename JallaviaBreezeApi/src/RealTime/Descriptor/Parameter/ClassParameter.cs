using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// A descriptor that gives the category factor a ClassParameter chooses its class from.
    /// </summary>
    public interface IClassParameterDescriptorInterface
    {
        CategoryFactor GetCategoryFactor(FunctionTreeNode? node);
    }

    /// <summary>
    /// Stores a class by name; the category comes from the node an IdParameter points to, or from
    /// the owning descriptor.
    /// </summary>
    public class ClassParameter : TextParameter
    {
        private readonly IdParameter? _idParameter;
        private readonly IClassParameterDescriptorInterface? _descriptor;

        public ClassParameter(string name, string text, IdParameter idParameter) : base(name, text)
        {
            _idParameter = idParameter;
        }

        public ClassParameter(string name, string text, IClassParameterDescriptorInterface descriptor) : base(name, text)
        {
            _descriptor = descriptor;
        }

        /// <summary>
        /// Null when the category cannot be found or has no class of that name.
        /// </summary>
        public CatClass? GetCatClass(FunctionTreeNode node)
        {
            var factor = _idParameter != null ? _idParameter.GetNode(node)?.Factor as CategoryFactor : _descriptor!.GetCategoryFactor(node);
            return GetCatClass(factor);
        }

        public CatClass? GetCatClass(CategoryFactor? factor)
        {
            return factor?.GetClass(ValueStr);
        }
    }
}
