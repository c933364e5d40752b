/*
 * Cuts a fixed-size window out of the base area, centred on the mass center of its pixels. Init
 * caches the width and height parameters and their halves, so it must run before Perform. Perform
 * marks the base area's pixels in a grid local to its bounding box and computes the mass center on
 * that grid. It then adds only the marked pixels that fall inside both the window and the box,
 * shifted back to image coordinates. The result holds one object, or none when the window covers
 * no pixel.
 */
using System.Drawing;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
/// <summary>
/// A Segmentation function that creates a rectangle at the position of the mass center
/// of the pixels (Pixels with value >0).
/// This function creates one rectangle, or nothing if there are no pixels with a higher 
/// value than 0 in the frames.
/// </summary>
public class MassCenterSegmentation : AbstractSegmentation {

    private readonly NumberParameter _widthParameter;
    private readonly NumberParameter _heightParameter;

    /// <summary>
    /// Values copied from the parameters in Init; Perform reads only these.
    /// </summary>
    private int _width;
    private int _height;

    /// <summary>
    /// Kept as floats so that odd sizes centre correctly: a width of 5 gives 2.5.
    /// </summary>
    private float _halfWidth;
    private float _halfHeight;

    public MassCenterSegmentation(AbstractSegmentationInfo info) : base(info) {
        AddParameter(_widthParameter = new NumberParameter("width", 0));
        AddParameter(_heightParameter = new NumberParameter("height", 0));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder) {
        base.Init(workflow, workflowInfo, node, holder);
        _width = _widthParameter.ValueInt;
        _halfWidth = _width / 2.0f;
        _height = _heightParameter.ValueInt;
        _halfHeight = _height / 2.0f;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId) {
        var objectList = new SpatialObjectList();
        var bbox = baseArea.BoundingBox;
        // Indexed [x, y] relative to the bounding box origin.
        var pixelPresence = new bool[bbox.Width, bbox.Height];
        baseArea.ForEveryPixel((x, y) => {
            pixelPresence[x - bbox.X, y - bbox.Y] = true;
        });
        // The center is used as a local coordinate on the presence grid.
        PointF massCenter = AxisPercentageSegmentation.CalculateMassCenter(pixelPresence, bbox.Width, bbox.Height);
        // The cast truncates toward zero: a center at 10.4 with half width 2.5 gives 7.9, then 7,
        // so the window covers columns 7 to 11.
        var localMassCenterX = (int)(massCenter.X - _halfWidth);
        var localMassCenterY = (int)(massCenter.Y - _halfHeight);
        var obj = new IdentifiedObject(0);
        for (var yLocal = 0; yLocal < _height; yLocal++) {
            var y = localMassCenterY + yLocal;
            // Rows outside the box are skipped, so near an edge the window is clipped rather than
            // shifted.
            if (y < 0 || y >= bbox.Height) {
                continue;
            }
            for (var xLocal = 0; xLocal < _width; xLocal++) {
                var x = localMassCenterX + xLocal;
                if (x < 0 || x >= bbox.Width || !pixelPresence[x, y]) {
                    continue;
                }
                // Converts back from local to image coordinates.
                obj.Add(x + bbox.X, y + bbox.Y, 1);
            }
        }
        // An object that holds no pixels is not added.
        if (obj.Count > 0) {
            obj.AnalyseObject(ObjectModes, false);
            objectList.Add(obj);
        }
        return objectList;
    }

    public class MassCenterSegmentationInfo : AbstractSegmentationInfo {
        public override AbstractBreezeFunction CreateFunction() => new MassCenterSegmentation(this);
        public override string Name => "MassCenterSegmentation";
    }

}
