/*
 * Parameter naming a sibling descriptor node by id, defaulting to "0". It accepts a node or a
 * string and finds the matching node among the function node's siblings.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary
{
    public class IdParameter : TextParameter
    {
        public IdParameter(string name = "id")
            : base(name, "0")
        {
        }

        public override bool SetValue(object value)
        {
            // A node stores its Id through the base SetValue; a string is stored as it is but
            // still returns false, and any other type changes nothing.
            if (value is DescriptorTreeNode)
            {
                base.SetValue(((DescriptorTreeNode)value).Id);
                return (true);
            }
            if (value is string)
            {
                Id = (string)value;
            }
            return (false);
        }
        public string Id
        {
            get => (ValueStr);
            set => ValueStr = value;
        }

        public override object ValueObj => Id;

        public DescriptorTreeNode? GetNodeOrThrow(FunctionTreeNode node)
        {
            var descriptorTreeNode = GetNode(node);

            if (descriptorTreeNode != null)
            {
                return (descriptorTreeNode);
            }
            // Wraps GetNode so callers get an exception that carries the missing id instead of a
            // null.
            throw new Exception($"Cannot find node with id: {Id}");
        }

        public DescriptorTreeNode? GetNode(FunctionTreeNode node)
        {
            var id = Id;
            // Linear search in which the first sibling with an equal id wins.
            foreach (var descriptor in node.GetSiblingNodes(false))
            {
                if (descriptor.Id.Equals(id))
                    return (descriptor);
            }
            return (null);
        }
    }
}
