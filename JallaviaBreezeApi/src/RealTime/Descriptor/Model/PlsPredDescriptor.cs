 /*
  * Predicts a PLS result for each sample by building a frame from the sample's profile over the
  * descriptor's band names and passing it through the model holder. The base class creates the
  * holder in Init. Perform then reads the cached factor's column: one value per row for the
  * classification subclass, a single value otherwise. PlsPredClassificationDescriptor adds a pixel
  * mode. When the type parameter is "Pixels", PixelClassification adds each pixel's level weight
  * to the sum for that pixel's class index and returns the class with the largest sum. CleanUp
  * releases the holder.
  */
 using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public abstract class PlsPredDescriptor : AbstractModelDescriptor, RtOptimizer.IModelHolderDescriptor
{
    public override bool CalculatePixel { get; } = true;

    protected PlsPredDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddOutput("value");
    }

    public RtModuleHolder? ModelHolder { get; set; }


    public override Entry.Factors.Factor Factor(int index)
    {
        if (index == 1)
        {
            // Factor index 1 maps to the analyse's first property factor, or null if there is
            // none.
            return Analyse.PropertyFactors.FirstOrDefault();
        }

        return base.Factor(index);
    }

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo,
        FunctionTreeNode? node, RtModuleHolder? holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The holder is cast to RtModelModuleHolder, so a holder of another type throws
        // InvalidCastException.
        ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(CachedAnalyse, node, (RtModelModuleHolder?)holder);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Averages);
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        var frame = sample.SamplePath.CreateRtFrameFromProfile(BandNames);
        var reducedFrame = ModelHolder!.ApplyAndReturnOutsideOfHolderHierarchy(frame);
        // Column of the reduced frame that belongs to the cached factor.
        var index = CachedAnalyse.FactorHolder.GetFactorIndex(CachedFactor);
        // The classification subclass copies column index from every row, so Result needs at least
        // reducedFrame.Rows entries.
        if (this is PlsPredClassificationDescriptor)
        {
            for (var i = 0; i < reducedFrame.Rows; i++)
            {
                Result[i] = reducedFrame[i, index];
            }
        }
        else
        {
            // Quantification puts one value, taken at the factor index, into the first output.
            Result[0] = reducedFrame[index];
        }

        return Result;
    }

    public override bool HasThumbnail(int index)
    {
        // Thumbnails are available exactly when per-pixel calculation is on.
        return CalculatePixel;
    }

    public override void CleanUp()
    {
        base.CleanUp();
        ModelHolder?.CleanUp();
        ModelHolder = null;
    }
}
 


public sealed class PlsPredClassificationDescriptor : PlsPredDescriptor
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly TypeParameter _typeParameter;
    private readonly BoolParameter _calcPixelParameter;
    private readonly TextParameter _weightParameter;
    private readonly TextParameter _parentClassParameter;
    
    /// <summary>
    /// Per-level weights taken from the weight parameter in Init and handed to PixelClassification.
    /// </summary>
    private float[] _factorValues;
    private PixelClassification? _pixelClassification;

    public PlsPredClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddOutput("confidence");
        AddParameter(_typeParameter = new TypeParameter());
        AddParameter(_weightParameter = new TextParameter("weight", "2;5;10"));
        AddParameter(_calcPixelParameter = new BoolParameter("pixel",true));
        AddParameter(_parentClassParameter = new TextParameter("class", ""));
    }

    public override void Init(Entry.Workflows.RtWorkflow rtWorkflow, Entry.Workflows.WorkflowInfo workflowInfo,
        FunctionTreeNode? node, RtModuleHolder? holder)
    {
        base.Init(rtWorkflow, workflowInfo, node, holder);
        _factorValues = Weights;
        // Passing false makes PixelClassification skip the category's no-class index.
        _pixelClassification = new PixelClassification(
            CachedAnalyse!,
            (Entry.Factors.Category.CategoryFactor)CachedFactor!,
            _factorValues, false);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        if (_typeParameter.Object)
        {
            modes.Add(ObjectMode.Averages);
        }
    }
    
    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        // Object mode runs the profile-based prediction of the base class.
        if (_typeParameter.Object)
        {
            return base.Perform(node, sample, framesAndRefs, spatialObject);
        }


        try
        {
            // Returns the winning class index as a float.
            Result[0] = _pixelClassification!.Analyse(framesAndRefs, spatialObject);
        }
        catch (RtFrameStack.ModelNotFoundException e)
        {
            Logger.Warn(e);
            // A missing model is logged and gives class 0 instead of propagating.
            Result[0] = 0;
        }

        return Result;
    }

    public TypeParameter Type => 
        _typeParameter;
    

    public string ConnectionClass => _parentClassParameter.ValueStr;

    public override Entry.Analyses.Analyse.ModelType ModelType => Entry.Analyses.Analyse.ModelType.Classification;

    public float[] Weights => _weightParameter.Values;

    public override bool CalculatePixel => _calcPixelParameter.ValueBool;

    public class PlsPredClassificationDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PlsPredClassificationDescriptor(this);
        }

        public override string Name => "PlsClassification";
    }
    
    public sealed class TypeParameter : TextParameter
    {
        public TypeParameter() : base("type",  "")
        {
        }

        /// <summary>
        /// Any value other than "Pixels" means object mode, including the empty default. The
        /// comparison ignores case using the current culture.
        /// </summary>
        public bool Object => !ValueStr.Equals("Pixels", StringComparison.CurrentCultureIgnoreCase);
    }
    
    public sealed class PixelClassification
    {
        /// <summary>
        /// One running sum per class, sized by the category's MaxSize; every pixel class index must
        /// be below this length.
        /// </summary>
        private readonly float[] _classFactorSum;
        private readonly int _maxZ;
        private readonly int _noClassIndex;
        private readonly Entry.Analyses.Analyse  _analyse;
        private readonly float[] _factorArray;
     
        /// <summary>
        /// Cached between calls and reallocated only when the frame count changes.
        /// </summary>
        private RtModelFrame[]? _modelFrames;
    
        public PixelClassification(Entry.Analyses.Analyse analyse, 
            Entry.Factors.Category.CategoryFactor category,
            float[] factorArray, 
            bool includeNoClass = false)
        {
            _analyse = analyse;
            _factorArray = factorArray;
            _classFactorSum = new float[category.MaxSize()];
            _maxZ = _factorArray.Length - 1;
            // -1 when no class is excluded; otherwise the category's no-class index is skipped.
            _noClassIndex = includeNoClass ? -1: category.GetNoClassIndex();
        }
    
        public float Analyse(RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject , int[][]? group = null)
        {
            if (_modelFrames == null || _modelFrames.Length != framesAndRefs.Frames.Count)
            {
                _modelFrames = new RtModelFrame[framesAndRefs.Frames.Count];
            }
            framesAndRefs.Frames.ModelFrameArray(_analyse, _modelFrames);
            
            // The sums array is reused, so it is zeroed at the start of every call.
            for (var i = 0; i < _classFactorSum.Length; i++)
            {
                _classFactorSum[i] = 0;
            }
    
            spatialObject.ForEveryPixelWithZ((x, y, z) =>
            {
                // Skips pixels whose row has no frame slot or whose model frame is null.
                if (y >= _modelFrames.Length)
                {
                    return;
                }
                var modelFrame = _modelFrames[y];
                if (modelFrame == null)
                {
                    return;
                }
                var value = (int)modelFrame[0, x];
                if (value != _noClassIndex)
                {
                    // Adds the pixel's level weight to its class. With weights [2, 5, 10], a pixel
                    // at z=2 adds 5.
                    _classFactorSum[value] += _factorArray[Math.Min(z - 1, _maxZ)];
                }
            });
            
            // group[i] lists classes folded into class i. Their sums are added to i and zeroed so
            // they cannot win on their own. For example, group[1]={3} turns sums [0, 4, 0, 6] into
            // [0, 10, 0, 0], so the result is 1.
            if (group != null)
            {
                for (var i = 0; i < group.Length; i++)
                {
                    var groupedClasses = group[i];
                    if (groupedClasses != null)
                    {
                        for (var j = 0; j < groupedClasses.Length; j++)
                        {
                            var otherClassIndex = groupedClasses[j];
                            _classFactorSum[i] += _classFactorSum[otherClassIndex];
                            _classFactorSum[otherClassIndex] = 0;
                        }
                    }
                }
            }
    
            return MaxClass();
        }
        
        private float MaxClass()
        {
            // Because the comparison is a strict >, ties keep the lower index, and sums that are
            // all 0 give class 0. For example, [3, 7, 7] yields 1.
            var max = 0f;
            float maxClassIndex = 0;
            for (var i = 0; i < _classFactorSum.Length; i++)
            {
                if (_classFactorSum[i] > max)
                {
                    maxClassIndex = i;
                    max = _classFactorSum[i];
                }
            }
    
            return maxClassIndex;
        }
    }
}
