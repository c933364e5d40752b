/*
 * Segments by running an external Python script through a chosen interpreter. Perform passes the
 * frames and the base area to the script. It writes the returned values into a matrix kept per
 * segmentation id, and the inherited identification turns that matrix into objects. For line
 * counting, the script runs on a single frame, and every positive value marks that column as
 * covered.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

public class PythonScriptSegmentation : AbstractHolderSegmentation
{
    private readonly FileParameter selectedFile;
    private readonly FileParameter interpreterFile;
    /// <summary>
    /// Set in Init; while it is null, GetRealtimeFrame falls back to the reference or raw frame.
    /// </summary>
    private RtModuleHolder? holder = null;

    public PythonScriptSegmentation(AbstractSegmentationInfo info) : base(info, 50)
    {
        AddParameter(selectedFile = new FileParameter("file", ""));
        AddParameter(interpreterFile = new FileParameter("interpreter", ""));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        this.holder = holder;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        // The matrix is fetched or created for this segmentation id, so later calls with the same
        // id reuse it.
        var matrix = GetOrCreate(segmentationId, framesAndRefs.Frames);

        var frames = (List<RtFrame>)framesAndRefs.Frames.ReferenceOrRawFrameList();

        var result = PythonHelper.ExecutePythonScript(interpreterFile.ValueStr, selectedFile.ValueStr, frames, baseArea);
        // Index into the script output, consumed in the order ForEveryPixel visits the base area;
        // once the output runs out, the remaining pixels keep their matrix values.
        var intHolder = 0;
        baseArea.ForEveryPixel((x, y) => {
            if (intHolder >= result.Length) { return; }
            // The matrix is indexed row first and offset by one on both axes: pixel (0,0) lands in
            // Data[1][1].
            matrix.Data[y + 1][x + 1] = (int)result[intHolder++];
        });
        return IdentifyAndAnalyseObject(matrix);
    }

    public override RtFrame GetRealtimeFrame(RtFrameStack frameStack)
    {
        return holder != null ? frameStack.GetFrame(holder.Id) : frameStack.ReferenceOrRawFrame;
    }


    public override void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
    {
        var interpreter = interpreterFile.ValueStr;
        var file = selectedFile.ValueStr;
        float[] result;
        // The script gets only the real-time frame and no base area, and one value is read per
        // frame column.
        result = PythonHelper.ExecutePythonScript(interpreter, file, [GetRealtimeFrame(frameStack)], null);
        for (var x = 0; x < GetRealtimeFrame(frameStack).Columns.Value; x++)
        {
            // A column counts as covered when its value is greater than zero.
            line[x] = result[x] > 0;
        }
    }

    public FileParameter GetSelectedFile()
    {
        return selectedFile;
    }

    public class PythonScriptSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new PythonScriptSegmentation(this);
        public override string Name => "PythonSegmentation";
    }

}
