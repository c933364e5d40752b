/*
 * Computes a single position value for an object relative to the shape of its parent sample. The
 * parent's pixels are first drawn into a mask laid out relative to the parent's bounding box.
 * AxisPercentageSegmentation derives a start point, end point and Rad from that mask, and the
 * result is stored on the parent's spatial object, so later calls for sibling samples reuse it
 * instead of rebuilding the mask. The passed object's center is then shifted into the same
 * bounding-box frame and handed, with the cached values, to CalculatePositionPercentage, whose
 * result becomes the only output.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using System.Drawing;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
public sealed class AxisPercentageDescriptor : AbstractDescriptor
{
        public AxisPercentageDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddOutput("value");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // Uses the parent sample's object rather than the passed one, since the box and cached
            // values belong to the parent; the sample must therefore have a parent.
            var parentSpatialObject = sample.Parent.SpatialObject;
            var boundingBox = parentSpatialObject.BoundingBox;
            bool[,] pixelPresence;
            // Check if the calculation is already done
            if (parentSpatialObject.AxisPercentages == null)
            {
                // Mask indices are pixel coordinates minus the box origin, so every parent pixel
                // must lie inside the box or the write goes out of range.
                pixelPresence = new bool[boundingBox.Width, boundingBox.Height];
                parentSpatialObject.ForEveryPixel((x,y) =>
                {
                    pixelPresence[x - boundingBox.X, y - boundingBox.Y] = true;
                });
                parentSpatialObject.AxisPercentages =
                    AxisPercentageSegmentation.CalculateAxisPercentages(pixelPresence, boundingBox.Width, boundingBox.Height);
            }
            var axisPercentages = parentSpatialObject.AxisPercentages;
            // The center is truncated to whole pixels and shifted into the parent box frame so it
            // matches the coordinates the cached values were computed in.
            var centerPoint = spatialObject.CenterPoint;
            var positionPercentage = AxisPercentageSegmentation.CalculatePositionPercentage(
                new Point((int)centerPoint.X - boundingBox.X, (int)centerPoint.Y - boundingBox.Y), 
                axisPercentages.StartPoint, axisPercentages.EndPoint, axisPercentages.Rad);
            return new[] {(float)positionPercentage};
        }

        public class AxisPercentageDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new AxisPercentageDescriptor(this);
            }

            public override string Name => "AxisPercentageDescriptor";
        }
}
