/*
 * Measures how the quantification model's predictions for the cached factor spread over a grid
 * laid on an object: how evenly they spread, how far their weighted center sits from the object
 * center, and in which compass direction. Perform passes the parsed grid to a nested calculator.
 * The base Calculate first calls Prepare, which loads the model frames and the factor's PLS min
 * and max, and then asks GetNormalizedValue for each pixel's weight. Prepare relies on
 * CachedAnalyse and CachedFactor being set on the owning descriptor.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using System;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Entry.Factors;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
public sealed class PlsPredDistributionDescriptor : AbstractModelDescriptor
{
        /// <summary>
        /// Created once in the constructor and kept across calls, so each Calculate overwrites the
        /// fields that Prepare sets.
        /// </summary>
        private PlsPredBalanceAngleCalculator _calculator;
        private readonly TextParameter _gridParameter;

        public PlsPredDistributionDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            _calculator = new PlsPredBalanceAngleCalculator(this);
            // The default grid is 3 rows by 3 columns, which gives nine buckets.
            AddParameter(_gridParameter = new TextParameter("grid", "3x3"));
            AddOutput("distribution");
            AddOutput("balance");
            AddOutput("direction");
        }

        /// <summary>
        /// Works only with quantification models.
        /// </summary>
        public override Analyse.ModelType ModelType => Analyse.ModelType.Quantification;

        public override bool Average => false;
        
        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // Grid is re-parsed on every call, so parameter edits apply immediately.
            return _calculator.Calculate(sample, framesAndRefs.Frames, spatialObject, _gridParameter.GridInt(), DistributionBalanceAngleCalculator.DistType.MaxDist);
        }
        
        /// <summary>
        /// Weights each pixel by its model prediction, scaled into 0..1 between the model's min and
        /// max for the factor.
        /// </summary>
        private class PlsPredBalanceAngleCalculator : DistributionBalanceAngleCalculator
        {
            /// <summary>
            /// Gives Prepare access to the descriptor's cached analysis and factor.
            /// </summary>
            private readonly PlsPredDistributionDescriptor _outerInstance;
        
            private float _min;
            private float _max;
            /// <summary>
            /// Reciprocal of max - min, so each weight takes one multiplication instead of a
            /// division.
            /// </summary>
            private float _invertAbs;
            /// <summary>
            /// Indexed by row y; each entry holds predictions as [factor, x].
            /// </summary>
            private RtModelFrame[] _modelFrameList;
            private int _factorIndex;
        
            public PlsPredBalanceAngleCalculator(PlsPredDistributionDescriptor outerInstance)
            {
                _outerInstance = outerInstance;
            }

            protected internal override void Prepare(Sample parentSample, RtFrameStackList frameStackList, ISpatialObject spatialObject)
            {
                var analyse = _outerInstance.CachedAnalyse;
                // The previous array is passed in so it can be reused.
                _modelFrameList = frameStackList.ModelFrameArray(analyse, _modelFrameList);
                var factor = _outerInstance.CachedFactor;
                // The factor position selects both the row inside each model frame and the entries
                // read from the PLS min and max vectors.
                _factorIndex = analyse.FactorHolder.GetFactorIndex(factor);
                var pls = analyse.ModelParameters.Model.GetModule("Pls");
                _min = (float)pls.GetVector("min", _factorIndex);
                _max = (float)pls.GetVector("max", _factorIndex);
                float diff = _max - _min;
                // A non-positive range would divide by zero; scale 1 is used instead.
                if (diff > 0)
                {
                    _invertAbs = 1f / diff;
                    return;
                }
                _invertAbs = 1;
            }

            /// <summary>
            /// The base bucket code calls this with y before x. E.g. min 2 and max 6 give
            /// _invertAbs 0.25, so a prediction of 5 weighs (5 - 2) * 0.25 = 0.75.
            /// </summary>
            protected internal override sealed float GetNormalizedValue(int yi, int xi)
            {
                // Values are clamped to [min, max] before scaling, so outliers cannot exceed
                // weight 1 or go below 0.
                return (Math.Min(Math.Max(_modelFrameList[yi][_factorIndex, xi], _min), _max) - _min) * _invertAbs;
            }
        }

        public class PlsPredDistributionDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new PlsPredDistributionDescriptor(this);
            }

            public override string Name => "PlsPredDistribution";
        }
}
