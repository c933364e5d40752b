/*
 * Projects the pixels of a spatial object onto principal components and writes the scores into
 * per-frame result frames supplied by the model holder. Init builds the holder from the chosen
 * quantification analyse and reads the component count. Perform gets that analyse's frames and
 * passes them to BreezePca.WithPca. Inside the callback it writes one score per component for each
 * pixel and zeroes pixels that have no variance. It also records each component's explained
 * variance as metadata. The returned one-element array stays at zero, so the results live only in
 * the result frames and the metadata.
 */
using DeviceId;
using Google.Protobuf;
using Newtonsoft.Json;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public class PcaQuantificationDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor, TransformationParameter.ITransformationParameter
{
    private readonly AnalyseParameter _analyseParameter;
    private readonly TransformationParameter _transformationParameter;
    private readonly NumberParameter _componentsParameter;
    /// <summary>
    /// Copied from the components parameter in Init. Perform caps it by the number of score rows,
    /// so Init must run before Perform.
    /// </summary>
    private int _components;

    protected PcaQuantificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_analyseParameter =
            new AnalyseParameter("analyse", [Entry.Analyses.Analyse.ModelType.Quantification]));
        AddParameter(_componentsParameter = new NumberParameter("components", 3));
        AddParameter(_transformationParameter = new TransformationParameter());
        AddParameter(new TextParameter("smooth", ""));
        AddOutput("value");
    }

    public RtModuleHolder? ModelHolder { get; set; }
    public override Analyse Analyse => _analyseParameter.Analyse;

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo,
        FunctionTreeNode? node, RtModuleHolder? holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The incoming holder is cast to RtModelModuleHolder, so a holder of any other non-null
        // type throws InvalidCastException here.
        ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder?)holder);
        _components = _componentsParameter.GetValueInt();
    }

    public IList<IRtModule> Modules(int blocks)
    {
        return _transformationParameter.Modules(blocks);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Averages);
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        var frames = framesAndRefs.Frames;
        var analyseUid = Analyse.Uid;
        var modelFrames = frames.GetFrames(analyseUid);
        BreezePca.WithPca(
            spatialObject,
            modelFrames,
            (pca, points, noVariancePoints) =>
            {
                // The callback reads pcaVariables as [component, point], so column i holds the
                // scores of points[i].
                var pcaVariables = pca.T();
                // Caps the component count at the rows that exist. For example, 3 requested
                // components with only 2 rows gives comp = 2, which also limits how many
                // explained-variance entries are written.
                var comp = Math.Min(_components, pcaVariables.RowCount);
                for (var i = 0; i < points.Count; i++)
                {
                    var point = points[i];
                    // point.Y picks the frame (one image row) and point.X the column within it.
                    var resultFrame = ModelHolder!.GetResultFrame(frames[point.Y]);
                    for (var a = 0; a < comp; a++)
                    {
                        resultFrame[a, point.X] = pcaVariables[a, i];
                    }
                }

                for (var i = 0; i < noVariancePoints.Count; i++)
                {
                    var point = noVariancePoints[i];
                    var resultFrame = ModelHolder!.GetResultFrame(frames[point.Y]);
                    for (var a = 0; a < comp; a++)
                    {
                        // Pixels without variance get an explicit 0 in every retained component
                        // instead of a score.
                        resultFrame[a, point.X] = 0;
                    }
                }
                
                for (var c = 0; c < comp; c++)
                {
                    // Keys are the analyse uid plus a 1-based component number, for example
                    // "uid_1" and "uid_2".
                    framesAndRefs.MetaDataProperties.Add($"{analyseUid}_{c + 1}",  pca.ExplainedVariance[c]);
                }
            }
        );
        return new float[1];
    }

    public override bool HasResult(int index)
    {
        return true;
    }

    public override bool HasThumbnail(int index)
    {
        return true;
    }

    public override bool AddAnalysisToOutput => false;

    public class PcaQuantificationDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PcaQuantificationDescriptor(this);
        }

        public override string Name => "PcaQuantification";
    }

    public override void CleanUp()
    {
        base.CleanUp();
        // Releases the holder and drops the reference, so a later Perform needs a new Init first.
        ModelHolder?.CleanUp();
        ModelHolder = null;
    }
}
