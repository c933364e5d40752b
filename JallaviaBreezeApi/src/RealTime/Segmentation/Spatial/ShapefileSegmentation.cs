using System.Buffers.Binary;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// One object per polygon of the ESRI shapefile (.shp) in "file", its coordinates in pixels (x
/// along the line, y the line): the base area's pixels whose centre lies inside the polygon's
/// rings (even-odd, so inner rings are holes).
/// </summary>
public class ShapefileSegmentation : AbstractSegmentation
{
    private const int PolygonType = 5;

    private readonly FileParameter _fileParameter;
    private List<double[][]> _polygons = [];

    public ShapefileSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_fileParameter = new FileParameter("file"));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _polygons = ReadPolygons(File.ReadAllBytes(_fileParameter.GetFileUsingConstants(workflow)!));
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var objectList = new SpatialObjectList();
        foreach (var rings in _polygons)
        {
            if (ObjectOf(baseArea, (x, y) => Inside(rings, x + 0.5, y + 0.5), objectList.Count) is { } obj) objectList.Add(obj);
        }
        return objectList;
    }

    /// <summary>
    /// The polygons of the file, each as its rings of x, y pairs; records of other shape types are
    /// skipped.
    /// </summary>
    public static List<double[][]> ReadPolygons(byte[] shp)
    {
        var polygons = new List<double[][]>();
        // 100 bytes of file header, then records of an 8-byte big-endian header and their content.
        for (var offset = 100; offset + 8 <= shp.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(shp.AsSpan(offset + 4)) * 2;
            var content = shp.AsSpan(offset + 8, length);
            offset += 8 + length;
            if (BinaryPrimitives.ReadInt32LittleEndian(content) != PolygonType) continue;
            var numParts = BinaryPrimitives.ReadInt32LittleEndian(content[36..]);
            var numPoints = BinaryPrimitives.ReadInt32LittleEndian(content[40..]);
            var points = 44 + 4 * numParts;
            var rings = new double[numParts][];
            for (var part = 0; part < numParts; part++)
            {
                var start = BinaryPrimitives.ReadInt32LittleEndian(content[(44 + 4 * part)..]);
                var end = part + 1 < numParts ? BinaryPrimitives.ReadInt32LittleEndian(content[(48 + 4 * part)..]) : numPoints;
                rings[part] = new double[2 * (end - start)];
                for (var i = 0; i < rings[part].Length; i++)
                {
                    rings[part][i] = BinaryPrimitives.ReadDoubleLittleEndian(content[(points + 8 * (2 * start + i))..]);
                }
            }
            polygons.Add(rings);
        }
        return polygons;
    }

    private static bool Inside(double[][] rings, double x, double y)
    {
        var inside = false;
        foreach (var ring in rings)
        {
            for (int i = 0, j = ring.Length - 2; i < ring.Length; j = i, i += 2)
            {
                if ((ring[i + 1] > y) != (ring[j + 1] > y) &&
                    x < (ring[j] - ring[i]) * (y - ring[i + 1]) / (ring[j + 1] - ring[i + 1]) + ring[i])
                {
                    inside = !inside;
                }
            }
        }
        return inside;
    }

    public class ShapefileSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ShapefileSegmentation(this);
        public override string Name => "ShapefileSegmentation";
    }
}
