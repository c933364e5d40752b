
/*
 * Abstract factory for one function type: supplies its name and category, and creates new
 * functions and tree nodes of that type.
 */
namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    public abstract class AbstractBreezeFunctionInfo
    {
        public abstract FunctionType Type();
        public abstract AbstractBreezeFunction CreateFunction();
        public abstract string Name { get; }
        public abstract FunctionTreeNode CreateNode();


        public enum FunctionType
        {
            Segmentation, Descriptor, Action, Evaluate,
        }
    }
}
