/*
 * Updates the camera's white reference when a sample looks like a white target. Init compiles an
 * optional relation expression over the descriptor children of the node's parent. Perform gates
 * each sample by that expression and by a five-second pause. It then collects the bright frames
 * under the sample's bounding box and, given at least two, hands them to the reference handler and
 * records the reference's time stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Polynom;
using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.RealTime.Action
{
	public partial class WhiteReferenceAction : AbstractActionFunction
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private readonly TextParameter expressionParameter;
		private readonly NumberParameter percentParameter;
		private readonly ExpressionParser expressionParser = new ExpressionParser();

		/// <summary>
		/// Starts at DateTimeOffset's default value, so the first qualifying sample passes the
		/// five-second check. It is set only from a reference that was actually taken.
		/// </summary>
		private DateTimeOffset _timeStamp;
		public WhiteReferenceAction(AbstractBreezeFunctionInfo info) : base(info)
		{
			AddParameter(expressionParameter = new TextParameter("expression", ""));
			AddParameter(percentParameter = new NumberParameter("percent", 0));
		}

		public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
		{
			base.Init(workflow, workflowInfo, node, holder);
			// Parses against node.Parent, so expression variables are the descriptor children of
			// the parent. This must run before Perform, because Evaluate relies on the parser it
			// sets.
			expressionParser.Init(node.Parent, expressionParameter.ValueStr);
		}

		public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
		{
			if (!expressionParser.Evaluate(sample))
				return;

			// Skips any sample within five seconds of the last white reference taken.
			if ((DateTimeOffset.Now - _timeStamp).TotalSeconds < 5) 
				return;
			
			var camera = framesAndRefs.Camera;
			var maxSignal = camera.MaxSignal;
			Logger.Info("Possible white reference found");
			// The percentage becomes a brightness threshold. For example, percent 80 and MaxSignal
			// 4000 give whiteLevel 3200. The default of 0 gives a threshold of 0.
			var percent = (float) percentParameter.GetValue() / 100;
			var wfs = FramesWithReference(framesAndRefs.Frames, sample.SpatialObject, maxSignal * percent);
			// At least two qualifying frames are required before a reference is taken.
			if (wfs.Count >= 2)
			{
				var wr = framesAndRefs.ReferenceHandler.TakeWhiteReference(camera, ReferenceHandler.ReferenceAction.Take, wfs);
				_timeStamp = wr.TimeStamp;
				Logger.Info("White referene has been updated");
			}
			else
				Logger.Info($"Not enough frames over 50% av max signal ({maxSignal})");
		}

		/// <summary>
		/// Walks rows Y through Y+Height-1 of the bounding box and uses each row's camera frame. On
		/// the frame's middle row it counts the columns above whiteLevel, and it keeps the frame
		/// only if strictly more than half exceed it. For example, 200 columns need at least 101.
		/// </summary>
		private static List<RawFrame> FramesWithReference(RtFrameStackList frameStacks, ISpatialObject spatialObject, float whiteLevel)
		{
			RtRectangle rect = spatialObject.BoundingBox;
			int start = rect.Y;
			int end = start + rect.Height;

			var frames = new List<RawFrame>();
			for (int y = start; y < end; y++)
			{
				var frame = frameStacks[y].CameraFrame;
				// Integer division picks the middle row: 5 rows give row 2, and 4 rows give row 2.
				var frameCenterY = frame.Rows.Value / 2;
				var spectraLength = frame.Columns.Value;
				var highValues = 0;
				for (int x = 0; x < spectraLength; x++)
					if (frame[frameCenterY, x] > whiteLevel)
						highValues++;
				// The cast avoids integer division, which would make the ratio 0 below 100%.
				if ((double)highValues / spectraLength > 0.5)
					frames.Add(frame);
			}
			return frames;
		}

		public partial class PolyDescriptorNode : RtPolyNode
		{
			/// <summary>
			/// The descriptor whose per-sample value Evaluate copies into this node's Num.
			/// </summary>
			public DescriptorTreeNode node;
		}
		private class ExpressionParser
		{
			private readonly List<PolyDescriptorNode> list = new List<PolyDescriptorNode>();
			private RtPolynomParser parser;

			public void Init(FunctionTreeNode node, string expression)
			{
				// An empty expression leaves parser null, so Evaluate accepts every sample.
				if (expression.Length == 0)
				{
					parser = null;
					return;
				}
				var ns = new List<RtPolyNode>();
				foreach (var child in node.ChildList)
					if (child is DescriptorTreeNode dtn)
					{
						var pn = new PolyDescriptorNode(dtn);
						list.Add(pn);
						ns.Add(pn);
						var analyse = child.Analyse;
						if (analyse != null && analyse.Method.IsClassification)
							foreach (var cc in analyse.CategoryFactor.Classes)
								ns.Add(new RtPolyNode(StringHelper.VariableName(cc.Name), cc.ValueIdx));

					}
				parser = new RtPolynomParser(expression, ns.ToArray());
			}

			public bool Evaluate(Sample sample)
			{
				if (parser == null)
					return true;
				foreach (var n in list)
					n.Num = sample.DescriptorHolder[n.node.Id];
				return parser.EvaluateRelation();
			}
		}

		public class WhiteReferenceActionInfo : AbstractActionInfo
		{
			public override AbstractBreezeFunction CreateFunction()
			{
				return new WhiteReferenceAction(this);
			}

			public override string Name => "WhiteReferenceAction";
		}
	}
}
