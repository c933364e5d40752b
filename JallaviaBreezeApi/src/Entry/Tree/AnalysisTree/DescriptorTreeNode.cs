using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree
{
    /// <summary>
    /// A node whose function computes a value per object.
    /// </summary>
    public class DescriptorTreeNode : FunctionTreeNodeWithId
    {
        public Factor? Factor => Function.Factor(0);

        public void AddObjectModes(ObjectModes modes)
        {
            Function.AddObjectModes(modes, 0);
        }
    }
}
