/*
 * Describes a sample by three tree indices returned as floats: its root's index, its own index and
 * its parent's index. The nested Info class creates the descriptor under the name "UniqueId", and
 * the constructor registers one output name per returned value.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary
{
    /// <summary>
    /// Outputs the root, sample and parent indices as floats.
    /// </summary>
    public class UniqueIdDescriptor : AbstractDescriptor
    {
        public class UniqueIdDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return (new UniqueIdDescriptor(this));
            }

            public override string Name => ("UniqueId");
        }

        public UniqueIdDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            // Output names are registered in the same order as the values in the array returned by
            // Perform, so the two must stay aligned.
            AddOutput("measurementId");
            AddOutput("sampleId");
            AddOutput("parentId");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // The root sample's index serves as the measurement id.
            var measurementId = sample.Root().Index;
            var parent = sample.Parent;
            // A sample with no parent reports the measurement id as its parent.
            return ([measurementId, sample.Index, parent != null ? parent.Index : measurementId]);
        }
    }
}
