/*
 * Registers one "value" output but computes nothing from its inputs. Perform returns a one-element
 * array holding 0 for any sample, frames or spatial object, and HasResult reports false for every
 * output index. RgbDescriptorInfo registers it under the name "Rgb" and builds a new instance on
 * each CreateFunction call.
 */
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
    public class RgbDescriptor : AbstractDescriptor
    {
        public RgbDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddOutput("value");
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs,
            ISpatialObject spatialObject)
        {
            return new float[1];
        }

        public override bool HasResult(int index)
        {
            return false;
        }

        public class RgbDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new RgbDescriptor(this);
            }

            public override string Name => "Rgb";
        }
    }
}
