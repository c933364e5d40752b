/*
 * A placeholder evaluation that ignores its node and sample and returns 1. It shows as
 * "Measurement" in the tree and appears as "None" through its nested info class, which also
 * creates it.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Tree.EvaluateTree.impl
{
    public sealed class NoneEvaluate : AbstractEvaluate
    {
        public NoneEvaluate(AbstractBreezeFunctionInfo info) : base(info)
        {
            // Declares the single output, named "value".
            AddOutput("value");
        }

        public override double Evaluate(FunctionTreeNode node, Samples.Sample sample)
        {
            return 1;
        }

        public override string GetNodeString(FunctionTreeNode node, int index, bool simple)
        {
            return "Measurement";
        }

        /// <summary>
        /// AbstractEvaluateInfo uses ToString as Name, so this info is registered under "None".
        /// </summary>
        public class NoneEvaluateInfo : AbstractEvaluateInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new NoneEvaluate(this);
            }

            public override string ToString()
            {
                return "None";
            }
        }
    }
}
