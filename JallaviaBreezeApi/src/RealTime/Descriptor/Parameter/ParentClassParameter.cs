/*
 * Defines a text parameter that offers the class names of the parent node's classification
 * descriptor as its options, so a hierarchical model can link to one parent class.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class ParentClassParameter: TextParameter
    {
        public ParentClassParameter() : base("class", "Connection", "", "Connection to parent class for hierarhical model")
        {

        }

        public object[] GetOptions(RtWorkflow rtWorkflow, FunctionTreeNode node)
        {
            // Get parent node
            FunctionTreeNode parent = node.Parent;
            // A null parent also fails this test, so a root node gets an empty option list.
            if (!(parent is DescriptorTreeNode))
            {
                return new object[0];
            }
            DescriptorTreeNode descriptorTreeNode = (DescriptorTreeNode)parent;
            if (!(descriptorTreeNode.Function is PlsPredClassificationDescriptor))
            {
                return new object[0];
            }

            // The explicit cast throws if the descriptor's first factor is not a CategoryFactor.
            CategoryFactor factor = (CategoryFactor)((PlsPredClassificationDescriptor)descriptorTreeNode.Function).Factor(0);

            // The array is sized by ClassCount, so Classes must hold at least that many entries;
            // for example, three classes give three names.
            object[] options = new object[factor.ClassCount];
            for (int i = 0; i< options.Length; i++)
            {
                options[i] = factor.Classes[i].Name;

            }
            return options;
        }
    }
}
