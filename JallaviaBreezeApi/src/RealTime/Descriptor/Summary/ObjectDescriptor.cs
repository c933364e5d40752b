/*
 * Descriptor that reports where an object lies in the scan: the sample's start and end lines, and
 * the frame timestamps in UtcTicks at the top and bottom rows of the object's bounding box.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Summary
{
    public class ObjectDescriptor : AbstractDescriptor
    {
        public class ObjectDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return (new ObjectDescriptor(this));
            }

            public override string Name => ("Object");
        }

        public ObjectDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            // The order of these outputs must match the order of the array Perform returns.
            AddOutput("StartLine");
            AddOutput("EndLine");
            AddOutput("StartTime");
            AddOutput("EndTime");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var boundingBox = spatialObject.BoundingBox;
            var frames = framesAndRefs.Frames;
            // Bounding box Y indexes the frame list directly, and unlike the end row it is not
            // clamped.
            var tStart = frames[boundingBox.Y].UtcTicks;
            var yEnd = boundingBox.Y + boundingBox.Height - 1;
            // The end row is clamped to the last frame; for example, Y 10 and Height 5 with 12
            // frames give yEnd 14, clamped to 11. The long tick values are converted to float in
            // the returned array.
            long tEnd = yEnd >= 0 ? frames[System.Math.Min(yEnd, frames.Count-1)].UtcTicks: tStart;

            return [sample.StartLine, sample.EndLine, tStart, tEnd];
        }

    }
}
