/*
 * Wraps one segmented sample as a prediction result and serializes it to JSON. The constructor
 * takes the sample's line range, segmentation id and shape, looks up start and end timestamps in
 * the frame stack, and builds one value descriptor per descriptor tree node. Children are attached
 * afterwards through the public Children list. ToJson goes through the nested Dto, which converts
 * child objects recursively and adds a shape block only when CreateObjectShape was set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Samples;

public class PredictionObject
{
    private readonly RtRectangle _boundingBox;
    /// <summary>
    /// When false, the Dto shifts shape Y coordinates so they are measured from the top of the
    /// bounding box; child objects keep their coordinates unchanged.
    /// </summary>
    private readonly bool _childObject;
    public IList<PredictionObject> Children = new List<PredictionObject>();

    public PredictionObject(int cameraId, Sample sample, in RtFrameStackList frames,
        IReadOnlyList<DescriptorTreeNode> nodes, bool createObjectShape, bool childObject)
    {
        CameraId = cameraId;
        Id = Guid.NewGuid().ToString();
        CreateObjectShape = createObjectShape;
        _childObject = childObject;

        ISpatialObject spatialObject = sample.SpatialObject;

        StartLine = sample.StartLine;
        EndLine = sample.EndLine;
        SegmentationId = sample.SegmentationId;
        CenterPoint = spatialObject.CenterPoint;
        BorderPoints = spatialObject.Path.First;
        _boundingBox = spatialObject.BoundingBox;
        // The bounding box Y is used as a row index into the frame stack, so the top row of the
        // box gives the start timestamp.
        StartTime = frames[_boundingBox.Y].UtcTicks;
        // Bottom row of the box, inclusive. For example, Y=10 and Height=5 gives 14; with 12
        // frames it is clamped to index 11. A negative result falls back to StartTime.
        int endLine = _boundingBox.Y + _boundingBox.Height - 1;
        EndTime = endLine >= 0 ? frames[Math.Min(endLine, frames.Count - 1)].UtcTicks : StartTime;
        ValueDescriptors = new List<Workflow.ValueDescriptor>();
        // Descriptors follow the order of nodes, and each value is read from the sample by the
        // node's Id.
        for (int i = 0; i < nodes.Count; i++)
        {
            DescriptorTreeNode node = nodes[i];
            ValueDescriptors.Add(new Workflow.ValueDescriptor(node.AliasOrNodeString, node.AnalyseUid,
                sample.DescriptorHolder[node.Id]));
        }
    }

    public int CameraId { get; }
    public string Id { get; }
    public long StartTime { get; }
    public long EndTime { get; }
    public long EndLine { get; }
    public List<Workflow.ValueDescriptor> ValueDescriptors { get; }
    public bool CreateObjectShape { get; }
    public string SegmentationId { get; }
    /// <summary>
    /// Reads the first descriptor, so at least one node must have been supplied, or First throws;
    /// the value is truncated to a byte.
    /// </summary>
    public byte ClassId => (byte)ValueDescriptors.First().Value;
    public long StartLine { get; }
    
    public RtPixelFloat CenterPoint { get; }
    public RtPixelList BorderPoints { get; private set; }

    public PredictionObject Copy()
    {
        // The clone is shallow: Children and ValueDescriptors stay shared with the original, and
        // only BorderPoints is replaced with its own copy.
        PredictionObject clone = (PredictionObject)MemberwiseClone();
        clone.BorderPoints = BorderPoints.Copy();

        return clone;
    }

    public string ToJson(bool indented = false) => new Dto(this).ToJson(indented);

    public override string ToString()
    {
        return string.Join("\n", ValueDescriptors);
    }

    /// <summary>
    /// A formatting Data-Transfer-Object
    /// </summary>
    public class Dto
    {
        public Dto(PredictionObject obj)
        {
            // For a top-level object with box Y=40, a center at Y=52 is written as 12; child
            // objects use an offset of 0.
            int offsetCorrectionY = obj._childObject ? 0 : obj._boundingBox.Y;
            Id = obj.Id;
            CameraId = obj.CameraId;
            StartTime = obj.StartTime;
            EndTime = obj.EndTime;
            StartLine = obj.StartLine;
            EndLine = obj.EndLine;
            SegmentationId = obj.SegmentationId;
            Descriptors = obj.ValueDescriptors.Select(x => x.Value).ToArray();
            // Recurses, so a whole child tree is flattened into nested Dto objects in the JSON.
            Children = obj.Children.Select(c => new Dto(c)).ToList()!;

            if (obj.CreateObjectShape)
            {
                ShapeObject shapeObject = new()
                {
                    Center = new[] { (ushort)obj.CenterPoint.X, (ushort)(obj.CenterPoint.Y - offsetCorrectionY) },
                    Border = obj.BorderPoints.Pixels.Take(obj.BorderPoints.Length)
                        .Select(p => new[] { (ushort)p.X, (ushort)(p.Y - offsetCorrectionY) }).ToArray()
                };

                Shape = shapeObject;
            }
        }

        public string Id { get; }
        public int CameraId { get; }
        public string SegmentationId { get; }
        public long StartTime { get; }
        public long EndTime { get; }
        public long StartLine { get; }
        public long EndLine { get; }
        public IList<Dto> Children { get; }

        public float[] Descriptors { get; }

        /// <summary>
        /// Shape stays null when CreateObjectShape is false, and this attribute drops it from the
        /// JSON instead of writing null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ShapeObject Shape { get; set; }

        public string ToJson(bool indented = false) => JsonConvert.SerializeObject(this,
            indented ? Formatting.Indented : Formatting.None);

        public class ShapeObject
        {
            public ushort[] Center { get; set; }
            public ushort[][] Border { get; set; }
        }
    }

    /// <summary>
    /// Record holding settings for this prediction objects state when serialized to an event after binary prediction.
    /// </summary>
    /// <param name="IncludeChildObject">Binary prediction object will inlude a list of children that resulted binary segmentation</param>
    /// <param name="FlattenEvents">When <see cref="IncludeChildObject"/> is true, this will also include a
    /// flattened list containing all children ordered as: ParentObject, Child1, Child1.Child2, Child2 and so on.</param>
    public record PredictionObjectEventSettings(bool IncludeChildObject = true,
        bool FlattenEvents = false);
}
