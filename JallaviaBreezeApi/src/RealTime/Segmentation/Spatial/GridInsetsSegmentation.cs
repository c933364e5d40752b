using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Splits the bounding box of the base area into a "rows x columns" grid and keeps, per cell, the
/// base area's pixels that lie at least "inset" pixels inside the cell's borders.
/// </summary>
public class GridInsetsSegmentation : AbstractSegmentation
{
    private readonly TextParameter _gridParameter;
    private readonly NumberParameter _insetParameter;

    public GridInsetsSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_gridParameter = new TextParameter("grid", "2x2"));
        AddParameter(_insetParameter = new NumberParameter("inset", 0));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var grid = _gridParameter.GridInt();
        int rows = grid[0], columns = grid[1], inset = _insetParameter.ValueInt;
        var bbox = baseArea.BoundingBox;
        var cells = new IdentifiedObject[rows * columns];
        for (var i = 0; i < cells.Length; i++) cells[i] = new IdentifiedObject(i);
        baseArea.ForEveryPixel((x, y) =>
        {
            // Cell borders are at whole pixels: cell c spans [c * width / columns, (c + 1) * width / columns).
            int lx = x - bbox.X, ly = y - bbox.Y;
            int column = lx * columns / bbox.Width, row = ly * rows / bbox.Height;
            int left = column * bbox.Width / columns, right = (column + 1) * bbox.Width / columns;
            int top = row * bbox.Height / rows, bottom = (row + 1) * bbox.Height / rows;
            if (lx >= left + inset && lx < right - inset && ly >= top + inset && ly < bottom - inset)
            {
                cells[row * columns + column].Add(x, y);
            }
        });
        var objectList = new SpatialObjectList();
        foreach (var cell in cells.Where(c => c.Count > 0))
        {
            cell.AnalyseObject(ObjectModes);
            objectList.Add(cell);
        }
        return objectList;
    }

    public class GridInsetsSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new GridInsetsSegmentation(this);
        public override string Name => "GridInsetsSegmentation";
    }
}
