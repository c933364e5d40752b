/*
 * Computes three values describing how a sample's child objects are spread over the given object:
 * a distribution score over a grid of buckets, a balance score and a direction. The grid size
 * comes from a text parameter, and the work is delegated to DistributionBalanceAngleCalculator.
 * Here its Prepare step marks every child pixel in a matrix, so GetNormalizedValue weights a pixel
 * 1 when a child covers it and 0 otherwise. The mass center therefore follows the children's
 * pixels and is compared with the object's own center.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
public sealed class ChildDistributionDescriptor : AbstractDescriptor
{
    private readonly TextParameter _gridParameter;
    /// <summary>
    /// One calculator per descriptor; its matrix and box are rebuilt by Prepare at the start of
    /// every Calculate call, so they hold only the latest call's data.
    /// </summary>
    private readonly ChildBalanceAngleCalculator _calculator = new ChildBalanceAngleCalculator();


        public ChildDistributionDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(_gridParameter = new TextParameter("grid", "3x3"));
            AddOutput("distribution");
            AddOutput("balance");
            AddOutput("direction");
        }
        
        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            var grid = _gridParameter.GridInt();
            // With no children there is nothing to weigh, so the fixed result is distribution 1,
            // balance 1 and direction 0.
            if (sample.ChildList.Count == 0)
            {
                return new[] { 1f, 1f, 0f };
            }
            return _calculator.Calculate(sample, framesAndRefs.Frames, spatialObject, grid, DistributionBalanceAngleCalculator.DistType.MaxDist);
        }
        
        private sealed class ChildBalanceAngleCalculator : DistributionBalanceAngleCalculator
        {
            private bool[][] _subSampleMatrix;
            private RtRectangle _boundingBox;

            protected internal override void Prepare(Sample parentSample, RtFrameStackList frameStackList,
                ISpatialObject spatialObject)
            {
                _boundingBox = spatialObject.BoundingBox;
                // Has one extra column and row beyond the box size; indices are child pixel
                // coordinates minus the box origin, so a child pixel outside the object's box
                // would index out of range.
                _subSampleMatrix = RectangularArrays.ReturnRectangularBoolArray(_boundingBox.Width + 1,
                    _boundingBox.Height + 1);
                foreach (var se in parentSample.ChildList)
                {
                    SetSubSampleMatrix(se.SpatialObject, _boundingBox.X, _boundingBox.Y, _subSampleMatrix);
                }
            }

            /// <summary>
            /// Receives absolute image coordinates in (y, x) order, while the matrix is indexed
            /// [x][y] relative to the box.
            /// </summary>
            protected internal override float GetNormalizedValue(int yi, int xi)
            {
                if (!_subSampleMatrix[xi - _boundingBox.X][yi - _boundingBox.Y])
                {
                    return 0;
                }
                return 1;
            }

            private static void SetSubSampleMatrix(ISpatialObject objectData, int x, int y, bool[][] subSampleMatrix)
            {
                objectData.ForEveryPixel((px, py) =>
                {
                    subSampleMatrix[px - x][py - y] = true;
                });
            }
        }
        
        public class ChildDistributionDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new ChildDistributionDescriptor(this);
            }

            public override string Name => "DistributionSummary";
        }
    }
