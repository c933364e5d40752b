/*
 * Defines two descriptors that each return one value per object. CountSamplesDescriptor walks the
 * sample's child tree and reports a count. IdForTestDescriptor ignores the sample and returns a
 * number derived from the descriptor node's id. Each is created through its nested info class,
 * whose Name identifies it.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary
{
    public class CountSamplesDescriptor : AbstractDescriptor
    {
        public CountSamplesDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddOutput("count");
        }

        public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
  
            // The walk starts at the passed sample itself, so a root sample with 4 children yields
            // 4 and never descends further.
            return new float[] { CountRecursive(sample) };
        }

        /// <summary>
        /// Climbs down until reaching root samples and sums their child counts. A root with no
        /// children counts as 1.
        /// </summary>
        private static int CountRecursive(Entry.Samples.Sample sample)
        {
            // A non-root sample with no children contributes 0.
            if (sample.IsRoot)
            {
                return sample.ChildCount == 0 ? 1 : sample.ChildCount;
            }

            // Worked example: a non-root sample whose children are roots with 3 and 0 children
            // sums 3 + 1 = 4.
            int value = 0;
            foreach (Entry.Samples.Sample childSample in sample.ChildList)
            {
                // Recursion stops only at root samples, so each branch is followed until a root is
                // met or the child list runs out.
                value += CountRecursive(childSample);
            }

            return value;
        }
        
        public class CountSamplesDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new CountSamplesDescriptor(this);
            }

            public override string Name => "CountSamples";
        }
    }
    
    /// <summary>
    /// Returns the node id converted to a number, so output depends only on the node.
    /// </summary>
    public class IdForTestDescriptor : AbstractDescriptor
    {
        public IdForTestDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddOutput("value");
        }

        public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
  
            // A single-element array matches the one "value" output added in the constructor.
            return new[] { Util.RtDataFormat.ToNumberFloat(node.Id) };
        }
        
        public class IdForTestDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new IdForTestDescriptor(this);
            }

            public override string Name => "IdForTest";
        }
    }
}
