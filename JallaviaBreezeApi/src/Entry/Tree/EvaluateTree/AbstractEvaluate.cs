/*
 * Base for evaluation functions, where each subclass computes a double for a tree node and a
 * sample and may mark itself as a comparison.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Tree.EvaluateTree
{
    public abstract class AbstractEvaluate : AbstractBreezeFunction
    {
        protected AbstractEvaluate(AbstractBreezeFunctionInfo info) : base(info)
        {
        }

        /// <summary>
        /// Defaults to false; EvaluateNode reports this value whenever its function is set.
        /// </summary>
        public virtual bool Comparison
        {
            get => false;
        }

        public abstract double Evaluate(FunctionTreeNode node, Samples.Sample sample);
    }
}
