/*
 * Turns a stored per-pixel class map into spatial objects, one pass per class. Init loads the
 * category factor and reads the map from a raw file, and the setters can replace either one.
 * Perform marks the pixels of each class in a segmentation matrix and runs object identification
 * on it. It tags every found object with its class in a SpatialObjectCategoryList, which later
 * writes that class into the sample's factor value.
 */
namespace Jallavia.Breeze.Api.RealTime.Segmentation;

using Descriptor.Parameter;
using Entry.Factors.Category;
using Entry.Tree.FunctionTree;
using Entry.Workflows;
using Frames;
using Spatial;
using Util.Image;
using Util.Raw;

public partial class PixelClassSegmentation : AbstractHolderSegmentation
{
    private readonly WorkflowFactorParameter factorParameter;
    private readonly FileParameter fileParameter;
    /// <summary>
    /// Class index per pixel: one row per raw frame, taken from row 0 of that frame.
    /// </summary>
    private int[][] indexMatrix;
    private CategoryFactor factor;

    public PixelClassSegmentation(AbstractSegmentationInfo info) : base(info, 50)
    {
        AddParameter(factorParameter = new WorkflowFactorParameter("factor"));
        AddParameter(fileParameter = new FileParameter("file", @""));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo,
        FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // A factor that is not a CategoryFactor throws InvalidCastException here.
        factor = (CategoryFactor) factorParameter.Factor;
        var file = fileParameter.GetFileUsingConstants(workflow);
        indexMatrix = GetIndexMatrixFromFile(file);
    }

    /// <summary>
    /// The column count comes from the first frame only, so an empty file throws on frames[0].
    /// </summary>
    private static int[][] GetIndexMatrixFromFile(string file)
    {
        var raw = new RawFile(file);
        var frames = raw.ReadFrames();
        var size = frames.Count;
        var columns = (int) frames[0].Columns!;
        var indexMatrix = new int[size][];
        for (var y = 0; y < size; y++)
        {
            indexMatrix[y] = new int[columns];
            for (var x = 0; x < columns; x++)
            {
                indexMatrix[y][x] = (int) frames[y][0, x];
            }
        }

        return indexMatrix;
    }

    public void SetIndexMatrix(int[][] indexMatrix)
    {
        this.indexMatrix = indexMatrix;
    }

    public void SetFactor(CategoryFactor factor)
    {
        this.factor = factor;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea,
        string segmentationId)
    {
        var objectList = new SpatialObjectCategoryList(factor);
        // Index 0 is never segmented. With ClassCount 3, only classes 1 and 2 get passes.
        for (var index = 1; index < factor.ClassCount; index++)
        {
            var segmentationMatrix = GetOrCreate(segmentationId, framesAndRefs.Frames);
            var matrixData = segmentationMatrix.Data;
            Action<int, int> action = (x, y) =>
            {
                // Pixels outside the loaded map are not written and keep whatever the matrix
                // already held. Written pixels shift by one row and column, past the matrix's
                // padding border.
                if (y < indexMatrix.Length && x < indexMatrix[y].Length)
                {
                    matrixData[y + 1][x + 1] = indexMatrix[y][x] == index ? 1 : 0;
                }
            };
            baseArea.ForEveryPixel(action);
            var list = IdentifyAndAnalyseObject(segmentationMatrix);
            foreach (var obj in list)
            {
                // Dictionary.Add throws if the same object is tagged twice.
                objectList.SetClassIndex(obj, index);
            }

            objectList.AddRange(list);
        }

        return objectList;
    }

    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        return frameStack.ReferenceOrRawFrame;
    }

    public partial class SpatialObjectCategoryList : SpatialObjectList
    {
        /// <summary>
        /// Maps each found object to the class pass that produced it.
        /// </summary>
        private readonly Dictionary<ISpatialObject, int> indexHashMap;
        private readonly CategoryFactor factor;

        public void SetClassIndex(ISpatialObject obj, int i)
        {
            indexHashMap.Add(obj, i);
        }

        public int GetClassIndex(ISpatialObject obj)
        {
            return indexHashMap[obj];
        }

        public override void Init(Entry.Samples.Sample sample)
        {
            // Throws KeyNotFoundException for an object that SetClassIndex never tagged.
            sample.SampleValues.SetValue(factor, GetClassIndex(sample.SpatialObject));
        }
    }

    public class PixelClassSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PixelClassSegmentation(this);
        }

        public override string Name => "PixelMaskSegmentation";
    }
}
