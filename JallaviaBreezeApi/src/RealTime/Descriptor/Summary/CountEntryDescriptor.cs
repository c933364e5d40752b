/*
 * Counts the child samples of a sample down to a configurable depth, optionally limiting the first
 * level to one segmentation. Init reads the depth and resolves that segmentation by id among the
 * nodes under the descriptor node's parent segmentation. Perform then starts the recursive count
 * with both values and returns it as the single "count" output.
 */
using System;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary
{
    public class CountEntryDescriptor : AbstractDescriptor
    {
        private SegmentationNode _segNode;
        
        private readonly IdParameter idParameter;
        private readonly NumberParameter depthParameter;
        
        /// <summary>
        /// Stays 1 until Init replaces it with the depth parameter's integer value.
        /// </summary>
        private int _depth = 1;
        public CountEntryDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(idParameter = new IdParameter("id"));
            AddParameter(depthParameter = new NumberParameter("depth", 1));
            AddOutput("count");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
            FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            _depth = depthParameter.ValueInt;
            _segNode = GetSegmentationById(node, idParameter.Id);
        }

        /// <summary>
        /// Searches the children of the parent segmentation node, or that node's default port when
        /// it is a SegmentationNode. The first child with a matching Id wins. It returns null when
        /// there is no parent or no match, and a null result leaves the count unfiltered.
        /// </summary>
        private static SegmentationNode GetSegmentationById(FunctionTreeNode node, string id)
        {
            FunctionTreeNode parent = SegmentationNode.ParentSegmentationNode(node);
            if (parent != null)
            {
                var list = parent.ChildList;
                if (parent is SegmentationNode segment)
                {
                    list = segment.GetDefaultPort().ChildList;
                }

                foreach (FunctionTreeNode child in list)
                {
                    if (child is SegmentationNode n && n.Id.Equals(id))
                    {
                        return n;
                    }
                }
            }

            return null;
        }

        public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // The count starts at depth 1 and applies the segmentation filter only at that level.
            return new float[] { CountRecursive(sample, 1, _segNode) };
        }

        /// <summary>
        /// An entry deeper than _depth counts as 1, and other entries add up their children's
        /// counts. With _depth 1, the result is the number of matching direct children. With _depth
        /// 2, it is the number of their children, and a child with no children adds 0. With _depth
        /// 0, the result is 1.
        /// </summary>
        private int CountRecursive(Entry.ObjectWithChildren<Entry.Samples.Sample> entry, int curdepth, SegmentationNode segNode)
        {
            if (curdepth > _depth)
                return 1;
            
            int value = 0;
            foreach (Entry.Samples.Sample childSample in entry.ChildList)
            {
                if (segNode == null || segNode.Id == childSample.SegmentationId)
                {
                    // Null is passed down, so deeper levels are counted regardless of
                    // segmentation.
                    value += CountRecursive(childSample, curdepth + 1, null);
                }

            }

            return value;
        }
        
        public class CountEntryDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new CountEntryDescriptor(this);
            }

            public override string Name => "CountEntry";
        }
    }
}
