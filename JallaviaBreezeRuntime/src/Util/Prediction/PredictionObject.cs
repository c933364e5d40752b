/*
 * Builds one prediction record from a sample and serializes it to JSON. The constructor copies the
 * line range, center, border and bounding box from the sample's spatial object, and looks up
 * capture times in the frame stack by bounding-box row. It reads one descriptor value per tree
 * node from the sample's holder, keyed by node id. ToJson maps this state into the nested Dto,
 * adding the shape only when requested, and Newtonsoft serializes it.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Workflow;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Runtime.Util.Prediction;

public class PredictionObject
{
	private readonly RtRectangle _boundingBox;
	private readonly bool _childObject;

	public PredictionObject(Sample sample, RtFrameStackList frames, List<DescriptorTreeNode> nodes, bool createObjectShape, bool childObject)
	{
		CreateObjectShape = createObjectShape;
		_childObject = childObject;

		var spatialObject = sample.SpatialObject;

		StartLine = sample.StartLine;
		EndLine = sample.EndLine;
		CenterPoint = spatialObject.CenterPoint;
		BorderPoints = spatialObject.Path.First;
		_boundingBox = spatialObject.BoundingBox;

		CaptureTimeFirstLine = frames[_boundingBox.Y].UtcTicks;
		// The last row is Y+Height-1, capped at the final frame. For example, Y=10, Height=5 and
		// 12 frames give min(14, 11) = 11. A negative row reuses the first-line time.
		var lastLine = _boundingBox.Y + _boundingBox.Height - 1;
		CaptureTimeLastLine = lastLine >= 0 ? frames[System.Math.Min(lastLine, frames.Count - 1)].UtcTicks : CaptureTimeFirstLine;

		ValueDescriptors = new List<ValueDescriptor>();
		for (var i = 0; i < nodes.Count; i++)
		{
			var descriptorTreeNode = nodes[i];
			// Descriptors keep node order, and ClassId depends on that order.
			ValueDescriptors.Add(new ValueDescriptor(descriptorTreeNode.AliasOrNodeString, descriptorTreeNode.AnalyseUid, sample.DescriptorHolder[descriptorTreeNode.Id]));
		}
	}

	public long CaptureTimeFirstLine { get; }
	public long CaptureTimeLastLine { get; }
	public long EndLine { get; }
	public List<ValueDescriptor> ValueDescriptors { get; }
	public bool CreateObjectShape { get; }
	/// <summary>
	/// Casts the first descriptor's value to byte. First throws when there are no nodes.
	/// </summary>
	public byte ClassId => (byte) ValueDescriptors.First().Value;
	public long StartLine { get; }
	public RtPixelFloat CenterPoint { get; }
	public RtPixelList BorderPoints { get; private set; }

	/// <summary>
	/// MemberwiseClone shares the descriptor list and other references. Only BorderPoints gets its
	/// own copy.
	/// </summary>
	public PredictionObject Copy()
	{
		var copy = (PredictionObject) MemberwiseClone();
		copy.BorderPoints = BorderPoints.Copy();
		return copy;
	}

	public string ToJson(bool indented = false)
	{
		// For non-child objects, Y becomes relative to the box top: with box Y=100, a point at
		// Y=130 is written as 30. Child objects keep their Y unchanged.
		var offsetCorrectionY = _childObject ? 0 : _boundingBox.Y;

		var dto = new Dto
		{
			StartTime = CaptureTimeFirstLine,
			EndTime = CaptureTimeLastLine,
			StartLine = StartLine,
			EndLine = EndLine,
			Descriptors = ValueDescriptors.Select(x => x.Value).ToArray(),
			Shape = CreateObjectShape
				? new Dto.ShapeObject
				{
					Center = new[] { (ushort)CenterPoint.X, (ushort)(CenterPoint.Y - offsetCorrectionY) },
					Border = BorderPoints.RtPixels.Take(BorderPoints.Length).Select(p => new[] { (ushort)p.X, (ushort)(p.Y - offsetCorrectionY) }).ToArray()
				}
				: null
		};

		return dto.ToJson(indented);
	}

	public override string ToString()
	{
		return string.Join("\n", ValueDescriptors);
	}

	public class Dto
	{
		public long StartTime { get; set; }
		public long EndTime { get; set; }
		public long StartLine { get; set; }
		public long EndLine { get; set; }
		public float[] Descriptors { get; set; }
		/// <summary>
		/// With no shape requested, Shape is null and left out of the JSON.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public ShapeObject Shape { get; set; }

		public string ToJson(bool indented = false)
		{
			return JsonConvert.SerializeObject(this, indented ? Formatting.Indented: Formatting.None);
		}

		public class ShapeObject
		{
			public ushort[] Center { get; set; }
			public ushort[][] Border { get; set; }
		}
	}
}
