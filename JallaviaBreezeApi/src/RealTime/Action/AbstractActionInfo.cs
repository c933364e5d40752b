/*
 * Info base for actions: each action is typed FunctionType.Action and gets an ActionNode in the
 * function tree.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Action;

public abstract class AbstractActionInfo : AbstractBreezeFunctionInfo
{
    public override FunctionTreeNode CreateNode()
    {
        return new ActionNode();
    }

    public override FunctionType Type()
    {
        return FunctionType.Action;
    }
}
