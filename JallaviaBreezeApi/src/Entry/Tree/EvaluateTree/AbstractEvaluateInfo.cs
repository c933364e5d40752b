using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Tree.EvaluateTree
{
    public abstract class AbstractEvaluateInfo : AbstractBreezeFunctionInfo
    {
        protected AbstractEvaluateInfo()
        {
        }

        /// <summary>
        /// Evaluations are registered under the name they show in lists.
        /// </summary>
        public override string Name => ToString();

        public override FunctionTreeNode CreateNode()
        {
            return new EvaluateNode();
        }

        /// <summary>
        /// Marks every subclass as an evaluate function, whatever its concrete kind.
        /// </summary>
        public override FunctionType Type()
        {
            return FunctionType.Evaluate;
        }
    }
}
