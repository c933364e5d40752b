/*
 * Labels each pixel of a spatial object with a code from 0 to 7 showing which of three
 * classification results fall into chosen classes. Init resolves each class parameter into a set
 * of class indices and each id parameter into an analyse uid. Perform uses each uid to fetch model
 * frames, tests each pixel's three values against the sets, and writes the code into the model
 * holder's result frame. The numeric return is a placeholder zero, and HasResult reports false.
 */
using System.Linq;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class TernaryRgbDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor
    {
        private readonly ClassParameter _classParameter1, _classParameter2, _classParameter3;
        private readonly IdParameter _idParameter1, _idParameter2, _idParameter3;
        private readonly AnalyseParameter _analyseParameter;

        /// <summary>
        /// A channel is on for a pixel when that pixel's class index from the matching model is in
        /// its set.
        /// </summary>
        private HashSet<int> _classIndexRed, _classIndexGreen, _classIndexBlue;

        /// <summary>
        /// Analyse uids of the nodes referenced by id1 to id3, used as keys for ModelFrames in
        /// Perform.
        /// </summary>
        private string _id1, _id2, _id3;

        public TernaryRgbDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(_analyseParameter = new AnalyseParameter("analyse", new List<Analyse.ModelType>(1)
            {
                Analyse.ModelType.Classification
            }));
            AddParameter(_idParameter1 = new IdParameter("id1"));
            AddParameter(_idParameter2 = new IdParameter("id2"));
            AddParameter(_idParameter3 = new IdParameter("id3"));
            
            AddParameter(_classParameter1 = new ClassParameter("class_red", "id", _idParameter1));
            AddParameter(_classParameter2 = new ClassParameter("class_green", "id", _idParameter2));
            AddParameter(_classParameter3 = new ClassParameter("class_blue", "id", _idParameter3));
    
            AddOutput("value");
        }

        public override Analyse Analyse => _analyseParameter.Analyse;
        public RtModuleHolder ModelHolder { get; set; }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
            FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);

            // The cast throws InvalidCastException if the holder is not an RtModelModuleHolder.
            ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder)holder);
            _classIndexRed = SetFromCategory(_classParameter1.GetCatClass(node)); 
            _classIndexGreen = SetFromCategory(_classParameter2.GetCatClass(node));
            _classIndexBlue = SetFromCategory(_classParameter3.GetCatClass(node));

            _id1 = _idParameter1.GetNodeOrThrow(node).Analyse.Uid;
            _id2 = _idParameter2.GetNodeOrThrow(node).Analyse.Uid;
            _id3 = _idParameter3.GetNodeOrThrow(node).Analyse.Uid;
        }

        /// <summary>
        /// A category with subclasses yields the set of subclass indices only, without the parent's
        /// own index. For example, subclasses with indices 2 and 5 give {2, 5}. Otherwise the set
        /// holds just the category's ValueIdx.
        /// </summary>
        private static HashSet<int> SetFromCategory(Entry.Factors.Category.CatClass category)
        {
            // The property pattern matches only when SubClasses is non-null and has at least one
            // entry.
            if (category.SubClasses is { Count: > 0 })
            {
                return category.SubClasses.Select(s => s.ValueIdx).ToHashSet();

            }

            return new HashSet<int>(new[] { category.ValueIdx });
        }

        public override float[] Perform(DescriptorTreeNode node, 
            Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            RtFrameStackList.RealtimeFrameList framesR = framesAndRefs.Frames.ModelFrames(_id1);
            RtFrameStackList.RealtimeFrameList framesG = framesAndRefs.Frames.ModelFrames(_id2);
            RtFrameStackList.RealtimeFrameList framesB = framesAndRefs.Frames.ModelFrames(_id3);
            
            spatialObject.ForEveryPixel((x, y) =>
            {
                // Each pixel writes into the result frame for its row y, taken from the frame list
                // at that row.
                RtFrame resultFrame = ModelHolder.GetResultFrame(framesAndRefs.Frames[y]);
                // The cast truncates toward zero, so a stored 2.9 is tested as class 2.
                int r = (int)framesR[y][x];
                int g = (int)framesG[y][x];
                int b = (int)framesB[y][x];
                bool red = _classIndexRed.Contains(r);
                bool green = _classIndexGreen.Contains(g);
                bool blue = _classIndexBlue.Contains(b);
                // The codes are ranked, not bit flags: red alone is 3 but green and blue together
                // is 4. For example, red and blue matching without green gives 5, and no match
                // gives 0.
                resultFrame[0, x] = red && green && blue ? 7
                    : red && green ? 6
                    : red && blue ? 5
                    : green && blue ? 4
                    : red ? 3
                    : green ? 2
                    : blue ? 1
                    : 0;
            });
            // The real output is written into the result frames, so this array is a single zero.
            return new float[1];
        }
        

        public override bool HasResult(int index)
        {
            return false;
        }

        public override bool HasThumbnail(int index)
        {
            return true;
        }

        /// <summary>
        /// Marks this descriptor as computing per-pixel output, which Perform writes through
        /// ForEveryPixel.
        /// </summary>
        public override bool CalculatePixel => true;

        public class TernaryRgbDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new TernaryRgbDescriptor(this);
            }

            public override string Name => "TernaryRgbDescriptor";
        }
    }
}
