/*
 * Computes a per-sample classification result plus one model output value for the analysis
 * supplied by the settings object. The constructor registers five parameters and the two outputs
 * "type" and "value". Init must run before Perform: it validates the settings, builds a model
 * holder from the holder passed in, and builds a pixel classifier from the weight values. Perform
 * builds a frame from the sample's profile, runs it through that model holder, and pairs the model
 * output with the classifier's result. CleanUp releases the model holder and clears the reference.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class SpectralAngleMapperDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor, TransformationParameter.ITransformationParameter
    {
        private readonly MembersSetting _setting;
        /// <summary>
        /// The analysis is read through _setting on every access rather than stored in a field.
        /// </summary>
        public override Entry.Analyses.Analyse Analyse => _setting.Analyse();
        public RtModuleHolder ModelHolder { get; set; }

        /// <summary>
        /// Filled in Init from the weight parameter's values and passed to the pixel classifier, so
        /// both are null until Init runs.
        /// </summary>
        private float[] _factorValues;
        private PlsPredClassificationDescriptor.PixelClassification _pixelClassification;

        private readonly TransformationParameter _transformationParameter;
        private readonly TextParameter _weightParameter;

        public SpectralAngleMapperDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            _setting = new MembersSetting(this);
            
            // Threshold, rule and smooth are registered without a kept reference, so this class
            // never reads them itself.
            AddParameter(new TextParameter("threshold", "0.1"));
            AddParameter(_weightParameter = new TextParameter("weight", "1"));
            AddParameter(_transformationParameter = new TransformationParameter());
            AddParameter(new BoolParameter("rule", false));
            AddParameter(new TextParameter("smooth", ""));

           
            AddOutput("type");
            AddOutput("value");
        }
        /// <summary>
        /// Every output index maps to the same category factor of the current analysis.
        /// </summary>
        public override Entry.Factors.Factor Factor(int index)
        {
            return Analyse.CategoryFactor;
        }

        public IList<IRtModule>  Modules(int blocks)
        {
            return _transformationParameter.Modules(blocks);
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
            FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            // Validation runs after base initialization and before Analyse is used to build the
            // model holder and classifier.
            _setting.Validate();
            
            // The cast throws InvalidCastException if the supplied holder is not an
            // RtModelModuleHolder.
            ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder)holder);

            _factorValues = _weightParameter.Values;
            _pixelClassification = new PlsPredClassificationDescriptor.PixelClassification(Analyse, Analyse.CategoryFactor, _factorValues, false);
        }

        public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample,
            RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            // The frame holds only the bands named in BandNames.
            RealTime.Frames.RtFrame read = sample.SamplePath.CreateRtFrameFromProfile(BandNames);

            Util.Matrix.FloatMatrix output = ModelHolder.ApplyAndReturnOutsideOfHolderHierarchy(read);
            float gp = _pixelClassification.Analyse(framesAndRefs, spatialObject, null);

            // A one-row output has no second value, so "value" is reported as 0. Otherwise row 1,
            // column 0 is used: a 2x1 output [a; b] gives {gp, b}.
            if (output.Rows == 1)
                return new[] { gp, 0 }; 
            return new[] { gp, output.Get(1,0) };
        }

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

        public override void CleanUp()
        {
            base.CleanUp();
            // The null-conditional call lets CleanUp run before Init or more than once without
            // throwing.
            ModelHolder?.CleanUp();
            ModelHolder = null;
        }

        /// <summary>
        /// Factory registered under the name "SamDescriptor" that creates a descriptor bound to
        /// this info.
        /// </summary>
        public class SpectralAngleMapperDescriptorInfo : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new SpectralAngleMapperDescriptor(this);
            }

            public override string Name => "SamDescriptor";
        }
    }
}
