/*
 * Descriptor that folds one descriptor value, chosen by id, across the sample's children with a
 * summary operation. For Average it divides the result by the child count. When the percent flag
 * is set and the sample has a spatial object, it further divides by that object's count times its
 * resolution squared.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary
{
    public class SummaryDescriptor : AbstractDescriptor
    {
        public class SummaryDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return (new SummaryDescriptor(this));
            }

            public override string Name => ("Summary");
        }

        private readonly IdParameter _idParameter;
        private readonly SummaryParameter _summaryParameter;
        private readonly BoolParameter _percentParameter;

        public SummaryDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(_idParameter = new IdParameter("id"));
            AddParameter(_summaryParameter = new SummaryParameter());
            AddParameter(_percentParameter = new BoolParameter("percent"));
            AddOutput("value");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var parameterId = _idParameter.Id;
            var summaryOp = _summaryParameter.Op;
            var childList = sample.ChildList;
            // A sample with no children yields a single 0.
            if (childList.Count == 0)
            {
                return new float[1];
            }
            // Seeded with the first child, then folded left; three children run the operation
            // twice, as op(op(v0, v1), v2).
            var value = GetValue(childList[0], parameterId);
            for (var i = 1; i < childList.Count; i++)
            {
                value = summaryOp.Perform(value, GetValue(childList[i], parameterId));
            }
            if (summaryOp.Equals(SummaryParameter.Summary.Average))
            {
                // The folded value is divided by the child count here; for example, 12 over 3
                // children gives 4.
                value /= childList.Count;
            }
            if (!_percentParameter.ValueBool)
            {
                return ([value]);
            }
            // Without a spatial object the percent scaling is skipped and the unscaled value is
            // returned.
            var givenSpatialSample = sample.SpatialObject;
            if (givenSpatialSample == null)
            {
                return ([value]);
            }
            var resolution = givenSpatialSample.Resolution;
            // For example, Count 200 and Resolution 0.5 divide the value by 200 × 0.25 = 50.
            value /= givenSpatialSample.Count * resolution * resolution;
            return ([value]);
        }

        private static float GetValue(Sample sample, string id)
        {
            // Each child must already hold a value under this id in its DescriptorHolder.
            return sample.DescriptorHolder[id];
        }
    }
}
