using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    /// <summary>
    /// A node of the analysis tree: one function, read from and written to a "function" element
    /// whose child "function" elements are the child nodes. A node can be disabled and given an
    /// alias that replaces the function's name.
    /// </summary>
    public class FunctionTreeNode : ObjectWithChildrenAndParent<FunctionTreeNode, FunctionTreeNode>
    {
        public override IList<FunctionTreeNode> ChildList { get; set; } = new List<FunctionTreeNode>();

        public override FunctionTreeNode? Parent { get; set; }

        public virtual AbstractBreezeFunction Function { get; set; } = null!;

        public bool Enabled { get; set; } = true;

        public string? Alias { get; set; }

        public virtual bool Comparison => false;

        public string? AnalyseUid => Function?.AnalyseUid;

        public Analyse? Analyse => Function?.Analyse;

        public Entry.Factors.Factor? Factor => Function?.Factor(0);

        public string AliasOrNodeString => string.IsNullOrEmpty(Alias) ? GetNodeString(true) : Alias;

        /// <summary>
        /// True when this node or any node below it segments.
        /// </summary>
        public bool HasSegmentation => this is SegmentationNode || ChildList.Any(c => c.HasSegmentation);

        public virtual double Evaluate(Samples.Sample sample) => 0;

        public virtual string GetNodeString(bool simple) => Function?.GetNodeString(this, -1, simple) ?? "";

        public void AddChild(FunctionTreeNode child)
        {
            child.Parent = this;
            ChildList.Add(child);
        }

        /// <summary>
        /// The descriptor nodes among the children of this node's parent; a root has only itself.
        /// </summary>
        public List<DescriptorTreeNode> GetSiblingNodes(bool includeSelf) =>
            (Parent?.ChildList ?? [this]).OfType<DescriptorTreeNode>().Where(n => includeSelf || n != this).ToList();

        public FunctionTreeNode GetFirstSegmentationPortOrRoot() => SegmentationNode.GetFirstSegmentationPortOrRoot(this);

        /// <summary>
        /// Turns the mode on or off in every segmentation of this subtree.
        /// </summary>
        public virtual void ChangeObjectMode(ObjectMode mode, bool on)
        {
            foreach (var child in ChildList) child.ChangeObjectMode(mode, on);
        }

        /// <summary>
        /// The descriptors at segmentation depth "level" below this node (depth counts the
        /// segmentations passed); with includeChildObjects those of deeper segmentations too.
        /// </summary>
        public void GetDescriptors(List<DescriptorTreeNode> descriptors, int depth, int level, bool includeChildObjects)
        {
            foreach (var child in ChildList)
            {
                if (child is DescriptorTreeNode descriptor && (depth == level || (includeChildObjects && depth > level)))
                {
                    descriptors.Add(descriptor);
                }
                child.GetDescriptors(descriptors, child is SegmentationNode ? depth + 1 : depth, level, includeChildObjects);
            }
        }

        /// <summary>
        /// The descriptors of the objects of this node: below it but not below a further
        /// segmentation unless includeChildObjects.
        /// </summary>
        public List<DescriptorTreeNode> GetDescriptorNodes(bool onlyEnabled, bool includeChildObjects)
        {
            var descriptors = new List<DescriptorTreeNode>();
            GetDescriptors(descriptors, 0, 0, includeChildObjects);
            return onlyEnabled ? descriptors.Where(d => d.Enabled).ToList() : descriptors;
        }

        public virtual void Parse(XmlNode functionElement)
        {
            Enabled = bool.Parse(functionElement.GetAttribute("enabled", "true")!);
            Alias = functionElement.GetAttribute("alias");
        }

        /// <summary>
        /// Adds this node's "function" element under the given one and returns it; subclasses
        /// let their function write its type and parameters into it.
        /// </summary>
        public virtual XmlNode Save(XmlNode node)
        {
            var element = node.AddElement("function");
            if (!Enabled) element.SetAttribute("enabled", "false");
            if (!string.IsNullOrEmpty(Alias)) element.SetAttribute("alias", Alias);
            return element;
        }

        /// <summary>
        /// A copy of the subtree with cloned functions. keepUid keeps the node ids, otherwise the
        /// copies get new ones.
        /// </summary>
        public FunctionTreeNode Clone(bool keepUid)
        {
            var function = Function.Clone();
            var node = function.CreateNode();
            node.Enabled = Enabled;
            node.Alias = Alias;
            if (node is FunctionTreeNodeWithId withId && this is FunctionTreeNodeWithId original)
            {
                withId.Id = keepUid ? original.Id : Util.UniqueUid.UniqueId;
            }
            foreach (var child in ChildList) node.AddChild(child.Clone(keepUid));
            return node;
        }

        public override string ToString() => AliasOrNodeString;
    }
}
