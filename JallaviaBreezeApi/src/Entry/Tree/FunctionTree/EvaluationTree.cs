/*
 * Holds an evaluation tree of function nodes and maps it to and from an XML graph. The XML
 * constructor turns the first function element into Root and attaches nested function elements
 * recursively. Queries, Save, Clone and the pooling checks all walk down from Root. Several public
 * methods read Root directly and need it to be non-null.
 */
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    public sealed class EvaluationTree
    {
        /// <summary>
        /// Optional; written as the name attribute only when non-empty.
        /// </summary>
        private readonly string Name;

        public FunctionTreeNode Root { get; set; } = null;

        public EvaluationTree(string name = null)
        {
            Name = name;
        }

        /// <summary>
        /// Only the first function element becomes the root; any later siblings at that level are
        /// ignored. If its type cannot be created, Root stays null.
        /// </summary>
        public EvaluationTree(XmlNode node)
        {
            Name = node.GetName();

            var list = node.GetNodeList("function");
            if (list.Count > 0)
            {
                var firstNode = list[0];
                var firstEvaluationNode = ParseDefaultFunction(firstNode);
                ParseTree(firstEvaluationNode, firstNode);
                Root = firstEvaluationNode;
            }
        }

        /// <summary>
        /// Returns an empty list when Root is null.
        /// </summary>
        public List<DescriptorTreeNode> GetDescriptorNodes(int level, bool includeChildObjects)
        {
            var createdDescriptors = new List<DescriptorTreeNode>();
            if (Root != null)
            {
                GetDescriptorNodes(createdDescriptors, level, includeChildObjects);
            }

            return createdDescriptors;
        }

        /// <summary>
        /// An id that is not found adds a null entry, so the result stays aligned with ids.
        /// </summary>
        public List<FunctionTreeNodeWithId> GetNodesById(List<string> ids)
        {
            List<FunctionTreeNodeWithId> nodes = new List<FunctionTreeNodeWithId>();
            foreach(var id in ids)
            {
                nodes.Add(GetNodeById(id));
            }
            return nodes;
        }

        public FunctionTreeNodeWithId GetNodeById(string id)
        {
            return GetNodeById(Root, id);
        }

        /// <summary>
        /// Searches depth-first, checking a node before its children, so with repeated ids the
        /// first match in document order is returned.
        /// </summary>
        private static FunctionTreeNodeWithId GetNodeById(FunctionTreeNode node, string id)
        {
            if (node is FunctionTreeNodeWithId nodeWithId && nodeWithId.Id == id)
            {
                return nodeWithId;
            }

            foreach (var child in node.ChildList)
            {
                FunctionTreeNodeWithId nId = GetNodeById(child, id);
                if (nId != null)
                {
                    return nId;
                }
            }
            return null;
        }

        /// <summary>
        /// A child whose type cannot be created is not attached, and its subtree recurses with a
        /// null parent, so the whole branch is dropped.
        /// </summary>
        private static void ParseTree(FunctionTreeNode parent, XmlNode functionElement)
        {
            var list = functionElement.GetNodeList("function");
            foreach(var node in list)
            {
                var childFunctionNode = ParseDefaultFunction(node);
                if(parent != null && childFunctionNode != null)
                {
                    parent.AddChild(childFunctionNode);
                }
                ParseTree(childFunctionNode, node);
            }
        }

        /// <summary>
        /// Returns null for a type FunctionHelper cannot create. Otherwise the node parses its own
        /// parameters from the element.
        /// </summary>
        private static FunctionTreeNode ParseDefaultFunction(XmlNode functionElement)
        {
            var typeName = functionElement.GetAttribute("type");
            var node = FunctionHelper.CreateDefaultFunction(typeName);
            if (node == null)
            {
                return null;
            }

            node.Parse(functionElement);
            return node;
        }

        /// <summary>
        /// Starts at depth 0 from Root, so Root must not be null here.
        /// </summary>
        public void GetDescriptorNodes(List<DescriptorTreeNode> createdDescriptors, int level,
            bool includeChildObjects)
        {
            Root.GetDescriptors(createdDescriptors, 0, level, includeChildObjects);
        }

        /// <summary>
        /// Appends a graph element of type "evaluation", writes the tree into it, and returns null
        /// to the caller.
        /// </summary>
        public XmlNode Save(XmlNode node)
        {
            XmlNode graphNode = node.AddElement("graph");
            graphNode.SetAttribute("type", "evaluation");
            if(Name?.Length > 0)
            {
                graphNode.SetAttribute("name", Name);
            }

            if(Root != null)
            {
                SaveTree(graphNode, Root);
            }

            return null;
        }

        /// <summary>
        /// Needs a non-null Root. Frames stay pooled when the tree segments or the root descriptors
        /// average.
        /// </summary>
        public bool KeepFramesOnPool()
        {
            return Root.HasSegmentation || IsCalculateAverageOnRootDescriptors();

        }

        /// <summary>
        /// Only direct children of Root that are descriptor nodes add their object modes, and
        /// deeper descriptors are not consulted.
        /// </summary>
        public bool IsCalculateAverageOnRootDescriptors()
        {
            var objectModesTracker = new ObjectModes();
            foreach (var node in Root.ChildList)
            {
                if (node is DescriptorTreeNode descriptorTreeNode)
                {
                    descriptorTreeNode.AddObjectModes(objectModesTracker);
                }
            }
            return objectModesTracker.IsAverage;
        }

        /// <summary>
        /// Needs a non-null Root. Name is reused, and keepUid is passed down to the node clone.
        /// </summary>
        public EvaluationTree Clone(bool keepUid)
        {
            return new EvaluationTree(Name)
            {
                Root = Root.Clone(keepUid)
            };
        }

        public FunctionTreeNode GetBaseNode(int segmentationLevel)
        {
            return SegmentationNode.GetSegmentationNode(Root, segmentationLevel);
        }

        /// <summary>
        /// Each node's Save returns the element its children are written under, so the XML nesting
        /// follows the tree.
        /// </summary>
        private static void SaveTree(XmlNode node, FunctionTreeNode fnode)
        {
            node = fnode.Save(node);


            foreach (var childNode in fnode.ChildList)
            {
                SaveTree(node, childNode);
            }
        }
    }
}
