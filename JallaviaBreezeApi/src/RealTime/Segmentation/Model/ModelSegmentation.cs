/*
 * Turns a model's per-pixel output into a sample mask. A value whose integer truncation is above
 * zero counts as sample; when the inverse parameter is set, a value truncating to exactly zero
 * counts instead. The flag is copied into _inside once during Init, and both the per-line count
 * and the single-value lookup use that copy.
 */
using System.Text.Json.Nodes;
using static Jallavia.Breeze.Api.Entry.Analyses.Analyse;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Faults;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Model
{
    public class ModelSegmentation : AbstractModelSegmentation
    {
        /// <summary>
        /// Snapshot taken in Init; later changes to the parameter reach IsInverse but not the pixel
        /// tests.
        /// </summary>
        private bool _inside = true;

        readonly InverseParameter _inverseParameter;
        public ModelSegmentation(AbstractSegmentationInfo info) : base(info)
        {
            AddParameter(_inverseParameter = new InverseParameter());
            AddOutput("value");
        }

        public override bool IsInverse => _inverseParameter.IsInverse;

        public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode? node,
            RtModuleHolder? holder)
        {
            base.Init(rtWorkflow, workflowInfo, node, holder);
            _inside = _inverseParameter.IsInside;
        }

        /// <summary>
        /// Each column i reads element index[i] of the matrix for block[i], so one line can span
        /// several blocks.
        /// </summary>
        protected sealed override void PixelCountWithSampleInLine(RtFrameStack frameStack, RtFrame frame, SampleInLine line)
        {
            var block = frame.Block;
            var index = frame.Index;

            if (_inside)
            {
                for (int i = 0; i < frame.Columns!.Value; i++)
                {
                    // The cast truncates toward zero: 0.9 gives 0 and is not sample, while 1.7
                    // gives 1 and is.
                    line[i] = (int)frame.FloatMatrix[block[i]].Data[index[i]] > 0;
                }
            }
            else
            {
                for (int i = 0; i < frame.Columns!.Value; i++)
                {
                    // Outputs that truncate to -1 or below count as sample in neither mode, while
                    // -0.5 truncates to 0 and counts here.
                    line[i] = (int)frame.FloatMatrix[block[i]].Data[index[i]] == 0;
                }
            }
        }
        public sealed override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
        {
            // Reads row 0 of column i and applies the same truncation rule as the per-line count.
            int intVal = (int)mf[0, i];

            if (_inside)
            {
                return intVal > 0;
            }
            else
            {
                return intVal == 0;
            }
        }

        public override IList<ModelType> ModelTypes => [ModelType.Sample];

        public class ModelSegmentationInfo : AbstractSegmentationInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new ModelSegmentation(this);
            }

            public override string Name => "ModelSegmentation";
        }

        /// <summary>
        /// Boolean named inverse that defaults to false, so pixels count as sample when their value
        /// is above zero unless it is set.
        /// </summary>
        public class InverseParameter : BoolParameter
        {
            public InverseParameter() : base("inverse", false)
            {
            }

            public bool IsInside => !ValueBool;
            public bool IsInverse => ValueBool;


        }
    }

}
