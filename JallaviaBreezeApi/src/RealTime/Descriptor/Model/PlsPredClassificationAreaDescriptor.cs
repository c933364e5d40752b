/*
 * Measures how much of a spatial object belongs to one class, reading each pixel's class index
 * from value [0, x] of the model frame for row y. Init resolves the category factor and the class,
 * then chooses which index to exclude. It also loads the level weights from the parent node and
 * builds a condition that accepts the class plus any classes grouped under it. Perform picks one
 * of three measures: the largest connected region of matching pixels when "connected" is set,
 * otherwise the weighted share of matching pixels when "percent" is set, otherwise the plain pixel
 * count. Each static Calc method has an overload that takes a class index and wraps it in an
 * equality condition.
 */
using Newtonsoft.Json;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util.Image;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Util;

using System;


namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public class PlsPredClassificationAreaDescriptor : AbstractModelDescriptor, IClassParameterDescriptorInterface
{
    private readonly ClassParameter _classParameter;
    private readonly BoolParameter _percentParameter;
    private readonly BoolParameter _noClassParameter;
    private readonly BoolParameter _connectedParameter;

    /// <summary>
    /// CalcPercent skips pixels with this index entirely. When the noclass option is on it is -1,
    /// so no class index is skipped.
    /// </summary>
    private int _excludeClassIndex;
    private RtModelFrame[]? _modelFrames;
    private SegmentationMatrix? _segmentationMatrix;
    private float[]? _weights;
    /// <summary>
    /// Assigned only in Init; Perform calls it, so Init must come first.
    /// </summary>
    private Func<int, bool> _condition;

    public PlsPredClassificationAreaDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_classParameter = new ClassParameter("class", "id", this));
        AddParameter(_percentParameter = new BoolParameter("percent", false));
        AddParameter(_noClassParameter = new BoolParameter("noclass", false));
        AddParameter(_connectedParameter = new BoolParameter("connected", false));
        AddOutput("value");
    }

    public override Entry.Analyses.Analyse.ModelType ModelType => Entry.Analyses.Analyse.ModelType.Classification;
    public ClassParameter ClassParameter => _classParameter;
    public BoolParameter PercentParameter => _percentParameter;
    public BoolParameter ConnectedParameter => _connectedParameter;
    public override bool CalculatePixel => true;

    public override string AnalyseUidForHandler(int index)
    {
        return null;
    }

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo,
        FunctionTreeNode? node, RtModuleHolder? holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // A null cached factor throws with the class text. A factor that is not a CategoryFactor
        // fails the cast instead.
        var category = (CategoryFactor?)CachedFactor ?? throw new Exception("Cannot find category: " + _classParameter.ValueStr);
        var catClass = GetCatClass(category.ToUsgsGroups()) ?? throw new Exception("Cannot find class: " + _classParameter.ValueStr);
        var classIndex = catClass.ValueIdx;
        if (_noClassParameter.ValueBool)
        {
            _excludeClassIndex = -1;
        }
        else
        {
            _excludeClassIndex = category.GetNoClassIndex();
        }

        // May be null, in which case CalcPercent counts every pixel with weight 1.
        _weights = ExpressionUpdateClassificationDescriptor.GetWeights(node?.Parent);
        
        var groups = UsgsDescriptor.GetGroups(category);
        // Grouped classes count as the selected class. For example, class 2 grouped with {5, 7}
        // gives a condition that accepts 2, 5 and 7.
        if (groups != null && groups[classIndex]!=null)
        {
            var s = new HashSet<int> { classIndex };
            foreach (var i in groups[classIndex])
            {
                s.Add(i);
            }

            _condition = s.Contains;
        }
        else
        {
            _condition = value => value == classIndex;
        }
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs,
        ISpatialObject spatialObject)
    {
        // Reuses the array from the previous call when ModelFrameArray accepts it.
        _modelFrames =
            framesAndRefs.Frames.ModelFrameArray(CachedAnalyse, _modelFrames);
        int value;
        if (_connectedParameter.ValueBool)
        {
            // The connected mode takes precedence over the percent mode when both flags are set.
            value = CalcMaxConnectedPixels(GetOrCreate(spatialObject), spatialObject, _modelFrames, _condition);
            return new[] { (float)value };
        }

        if (_percentParameter.ValueBool)
        {
            var area = CalcPercent(spatialObject, _modelFrames, _condition, _excludeClassIndex,
                _weights);
            return new [] { area };
        }

        value = CalcNumber(spatialObject, _modelFrames, _condition);
        return new [] { (float)value };
    }

  

    public static int CalcNumber(ISpatialObject spatialObject, RtModelFrame[] modelFrames, int classIndex)
    {
        return CalcNumber(spatialObject, modelFrames, value => value == classIndex);
    }

    public static int CalcNumber(ISpatialObject spatialObject, RtModelFrame[] modelFrames, Func<int, bool> condition)
    {
        var countHolder = 0;
        spatialObject.ForEveryPixel((x, y) =>
        {
            // The float in row 0 of the frame is truncated to an int class index.
            var value = (int)modelFrames[y][0, x];
            if (condition(value))
            {
                countHolder++;
            }
        });
        return countHolder;
    }

    public static int CalcMaxConnectedPixels(SegmentationMatrix segmentationMatrix, ISpatialObject baseArea,
        RtModelFrame[] modelFrames, int classIndex)
    {
        return CalcMaxConnectedPixels(segmentationMatrix, baseArea, modelFrames, value => value == classIndex);
    }

    public static int CalcMaxConnectedPixels(SegmentationMatrix segmentationMatrix, ISpatialObject baseArea,
        RtModelFrame[] modelFrames, Func<int, bool> condition)
    {
        var boundingBox = baseArea.BoundingBox;
        var data = segmentationMatrix.Data;
        baseArea.ForEveryPixel((x, y) =>
        {
            var value = (int)modelFrames[y][0, x];
            if (condition(value))
            {
                // Writes a 1 at the pixel's position relative to the bounding box, shifted by one
                // in each direction. For example, with the box at X=10, Y=20, pixel (12, 25) lands
                // at data[6][3].
                data[y - boundingBox.Y + 1][x - boundingBox.X + 1] = 1;
            }
        });
        var rtObjectResult = new RtObjectIdentificationHelper.RtIdentifiedObjectList(null);
        // Fills rtObjectResult with the areas found in the matrix. Each area's Count is compared
        // below, and the area is then returned to the matrix's pool.
        RtObjectIdentificationHelper.IdentifyAreas(segmentationMatrix, 0, 0, 0, rtObjectResult);
        // Stays 0 when no matching area is found.
        var max = 0;
        var pool = segmentationMatrix.GetPool();
        for (var i = 0; i < rtObjectResult.Count; i++)
        {
            max = Math.Max(rtObjectResult[i].Count, max);
            pool.Return(rtObjectResult[i]);
        }

        return max;
    }

    

    public static float CalcPercent(ISpatialObject spatialObject, RtModelFrame[] modelFrames, int classIndex,
        int noClassIndex, float[] weights)
    {
        return CalcPercent(spatialObject, modelFrames, value => value == classIndex, noClassIndex, weights);
    }

    public static float CalcPercent(ISpatialObject spatialObject, RtModelFrame[] modelFrames, Func<int, bool> condition,
        int noClassIndex, float[] weights)
    {
        var classWeight = 0f;
        var totalWeight = 0f;
        
        // Last valid weight index; it is only used when weights is not null.
        var maxZ = weights?.Length - 1 ?? 0;
        spatialObject.ForEveryPixelWithZ((x, y, z) =>
        {
            var value = (int)modelFrames[y][0, x];
            if (value == noClassIndex)
            {
                return;
            }

            if (weights != null)
            {
                // z is treated as 1-based and clamped to the last weight. With weights [2, 5, 10],
                // z=1 uses 2, z=3 uses 10 and z=5 also uses 10.
                var weight = weights[Math.Min(z - 1, maxZ)];
                totalWeight+= weight;
                if (condition(value))
                {
                    classWeight += weight;
                }
            }
            else
            {
                totalWeight++;
                if(condition(value))
                {
                    classWeight++;
                }
            }

        });

      
        // With no counted pixels the result is 0 rather than 0/0, which would be NaN.
        if (totalWeight > 0)
        {
            return classWeight / totalWeight;
        }

        return 0;
    }

    /// <summary>
    /// Keeps one matrix per descriptor. It is created once with the camera id and a new unique id,
    /// and later calls resize it to the object's height and width.
    /// </summary>
    public SegmentationMatrix GetOrCreate(ISpatialObject spatialObject)
    {
        if (_segmentationMatrix != null)
        {
            _segmentationMatrix.Resize(spatialObject.Height, spatialObject.Width);
        }
        else
        {
            _segmentationMatrix = new SegmentationMatrix(CameraId,
                UniqueUid.UniqueId,
                spatialObject.Height,
                spatialObject.Width, 1);
        }

        return _segmentationMatrix;
    }

    private CatClass? GetCatClass(Entry.Factors.Category.CategoryFactor factor)
    {
        return _classParameter.GetCatClass(factor);
    }

    public virtual CategoryFactor GetCategoryFactor(FunctionTreeNode? node)
    {
        // Ignores node and returns the first factor cast to CategoryFactor.
        return (CategoryFactor)Factor(0);
    }

    public override bool HasThumbnail(int index)
    {
        return false;
    }

    public class PlsPredClassificationAreaDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PlsPredClassificationAreaDescriptor(this);
        }

        public override string Name => "PlsClassificationArea";
    }
}
