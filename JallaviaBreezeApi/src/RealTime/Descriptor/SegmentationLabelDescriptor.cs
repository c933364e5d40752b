/*
 * Reads a label and confidence already attached to a sample's spatial object rather than computing
 * them from frames. Perform starts at the given sample and walks up through Parent until a sample
 * carries either a labelled ONNX segmentation rectangle or an IdentifiedObject. It returns that
 * object's Label and Confidence as the "value" and "confidence" outputs. The registered file and
 * classification-analysis parameters are not read by Perform.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.Onnx;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class SegmentationLabelDescriptor : AbstractDescriptor
    {
        public SegmentationLabelDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(new FileParameter("file", ""));

            AddParameter(new AnalyseParameter("analyse", [Analyse.ModelType.Classification]));

            AddOutput("value");
            AddOutput("confidence");
        }


        public override float[] Perform(DescriptorTreeNode node, Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // The loop reads sample before any null check, so the first sample must be non-null.
            // The rectangle type is tested first, and the nearest matching ancestor wins.
            do
            {
                if (sample.SpatialObject is OnnxSegmentation.SpatialRectangleObjectWithLabel spatialRectangleObject)
                {
                    return new float[] { spatialRectangleObject.Label, spatialRectangleObject.Confidence };
                }
                if (sample.SpatialObject is IdentifiedObject identifiedObject)
                {
                    return new float[] { identifiedObject.Label, identifiedObject.Confidence };
                }

                sample = sample.Parent;
            } while (sample != null);

            // No sample in the chain carries a labelled object, so there is no result.
            return null;
        }

        public class SegmentationLabelDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new SegmentationLabelDescriptor(this);
            }

            public override string Name => "LabelDescriptor";
        }
    }
}
