/*
 * Links RtWorkflow to its analysis tree. ParseTree replaces the empty default tree with one read
 * from XML, and SaveTree writes it back. HasSegmentation, GetDescriptorNodes and ToWorkflow all
 * read from that tree. ToWorkflow turns the analysis list and the tree into the plain Workflow
 * view, so a change to either shape shows up in what clients receive.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public partial class RtWorkflow
    {
        /// <summary>
        /// The analysis tree, from the workflow's "graph" element; empty when there is none.
        /// </summary>
        public EvaluationTree AnalyseTree { get; private set; } = new();

        /// <summary>
        /// False while the tree has no root, as with the default empty tree.
        /// </summary>
        public bool HasSegmentation => AnalyseTree.Root?.HasSegmentation ?? false;

        partial void ParseTree(XmlNode root)
        {
            // Only the first node found is used; if none is found, the current tree, initially
            // empty, is kept.
            var graph = root.GetNodeList("graph", "evaluation").FirstOrDefault();
            if (graph != null)
            {
                AnalyseTree = new EvaluationTree(graph);
            }
        }

        partial void SaveTree(XmlNode root)
        {
            AnalyseTree.Save(root);
        }

        /// <summary>
        /// The descriptors of the objects at the workflow's segmentation level.
        /// </summary>
        public List<DescriptorTreeNode> GetDescriptorNodes() => AnalyseTree.GetDescriptorNodes(SegmentationLevel, false);

        /// <summary>
        /// The client's view of this workflow.
        /// </summary>
        public Workflow ToWorkflow()
        {
            // Analyses and Visualization are filled before the root check, so they are sent even
            // for a workflow without a tree. Categories holds at most one entry, built from the
            // analysis's category factor. Categories and Properties are null rather than empty
            // when there is nothing to list.
            var workflow = new Workflow
            {
                Analyses = AnalyseList.List.Select(a => new Workflow.Analysis
                {
                    Id = a.Uid,
                    Name = a.Name,
                    Method = a.Method.ToString(),
                    IsSample = a.Method.IsSample,
                    Categories = a.CategoryFactor == null ? null :
                    [
                        new Workflow.Category
                        {
                            Id = a.CategoryFactor.Uid,
                            Name = a.CategoryFactor.Name,
                            Classes = a.CategoryFactor.AllClasses().Select(c => new Workflow.CategoryClass
                                { Name = c.Name, Color = c.Color, Index = c.ValueIdx }).ToList()
                        }
                    ],
                    Properties = a.PropertyFactors.Count == 0 ? null :
                        a.PropertyFactors.Select(p => new Workflow.Property { Id = p.Uid, Name = p.Name, Min = p.Min, Max = p.Max }).ToList()
                }).ToList(),
                Visualization = new Visualization { ColorScale = ColorScale.Name, ReverseColors = ColorScale.Reverse }
            };

            // No root means no descriptors, segmentation or graph to report.
            if (AnalyseTree.Root == null)
            {
                return workflow;
            }

            workflow.Descriptors = GetDescriptorNodes().Select(d => new Workflow.Descriptor
            {
                Id = d.Id,
                Name = d.AliasOrNodeString,
                AnalysisId = d.AnalyseUid,
                FactorId = d.Factor?.Uid,
                Result = d.Function.HasResult(0),
                Thumbnail = d.Function.HasThumbnail(0)
            }).ToList();
            // The segmentation node that ParentSegmentationNode finds for the base node at
            // SegmentationLevel; a null result leaves both fields null.
            var segmentation = SegmentationNode.ParentSegmentationNode(AnalyseTree.GetBaseNode(SegmentationLevel));
            workflow.SegmentationId = segmentation?.Id;
            workflow.SegmentationName = segmentation?.AliasOrNodeString;
            workflow.AnalyseTree = ToGraphNode(AnalyseTree.Root);
            return workflow;
        }

        /// <summary>
        /// Recurses once per node, in ChildList order; the id is null for nodes that are not
        /// FunctionTreeNodeWithId.
        /// </summary>
        private static Workflow.GraphNode ToGraphNode(FunctionTreeNode node) => new()
        {
            Id = (node as FunctionTreeNodeWithId)?.Id,
            Name = node.AliasOrNodeString,
            Type = node.Function.Name,
            Enabled = node.Enabled,
            Children = node.ChildList.Select(ToGraphNode).ToList()
        };
    }
}
