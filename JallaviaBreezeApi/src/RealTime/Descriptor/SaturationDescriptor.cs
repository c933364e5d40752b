/*
 * Reports the peak of two model-frame rows over the pixels of a spatial object, as the "intensity"
 * and "saturation" outputs. The quantification analysis chosen in the analyse parameter drives
 * both the model frames read in Perform and the category factor returned for every output index.
 * The model frame array is kept in a field between Perform calls, so successive calls share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class SaturationDescriptor : AbstractDescriptor
    {
        private readonly AnalyseParameter _analyseParameter;
        /// <summary>
        /// Passed back into ModelFrameArray on each Perform call and replaced by whatever that call
        /// returns.
        /// </summary>
        private RtModelFrame[] _modelFrames;

        public override Analyse Analyse => _analyseParameter.Analyse;

        public override Factor Factor(int index)
        {
            return Analyse.CategoryFactor;
        }

        public SaturationDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(new TextParameter("type", ""));
            AddParameter(_analyseParameter = new AnalyseParameter("analyse",
                [Analyse.ModelType.Quantification]));
            AddParameter(new TextParameter("smooth", ""));
            AddOutput("intensity");
            AddOutput("saturation");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            _modelFrames = framesAndRefs.Frames.ModelFrameArray(Analyse, _modelFrames);
            // Both maxima start at 0, so an object with no pixels, or with only negative values,
            // reports 0 for both outputs.
            float maxValue = 0;
            float maxPercent = 0;
            // Row 0 of frame y at column x feeds intensity and row 1 feeds saturation. For
            // example, row-0 values 2, 5 and 3 with row-1 values 0.1 and 0.4 give {5, 0.4}.
            spatialObject.ForEveryPixel((x, y) =>
            {
                maxValue = Math.Max(_modelFrames[y][0, x], maxValue);
                maxPercent = Math.Max(_modelFrames[y][1, x], maxPercent);
            });
            return new float[] { maxValue, maxPercent };
        }

        /// <summary>
        /// Requests only the Averages object mode, for any index.
        /// </summary>
        public override void AddObjectModes(ISet<ObjectMode> modes, int index)
        {
            modes.Add(ObjectMode.Averages);
        }

        public override bool HasResult(int index)
        {
            return true;
        }

        public override bool HasThumbnail(int index)
        {
            return true;
        }

        public class SaturationDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new SaturationDescriptor(this);
            }

            public override string Name => "SaturationDescriptor";
        }
    }
}
