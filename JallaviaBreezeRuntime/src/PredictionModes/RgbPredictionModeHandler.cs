/*
 * Renders predictions as RGB byte lines, one per chunk, and publishes them through the
 * frame-predicted event handler. The constructor makes this object the predictor's renderer and
 * collects the selectable variables, which are the predictor's realtime variables plus two
 * saturation variables. It also picks the root variable and an optional segmentation, and
 * Initialize must then supply the RGB band rows. HandleFrame predicts raw frames, while Apply, the
 * renderer callback, fills one block's pixels into the chunk's line using the state that the
 * VisualizationVariable setter last chose.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Tree;
using FunctionTree = Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Breeze.Runtime.Util.Prediction.Format;
using Jallavia.Hardware.Device.Devices.Cameras;
using DarkReference = Jallavia.Breeze.Api.Util.Measure.SpectralReference.DarkReference;

namespace Jallavia.Breeze.Runtime.PredictionModes
{
    public class RgbPredictionModeHandler : NormalPredictionModeHandler, RtFramePredictor.IRenderer
    {
        /// <summary>
        /// Variables that VisualizationVariable can select by NameAndId, including the two
        /// saturation variables added by the constructor.
        /// </summary>
        private readonly List<RtBasicVariable> _variables = new();
        /// <summary>
        /// A scratch list that always holds a single line while the event handler runs and is
        /// cleared right after, so a handler sees its contents only during the call.
        /// </summary>
        private readonly List<BasePredictionLine> _lines = new(1);

        /// <summary>
        /// Lookup table built from the workflow's color scale and passed to GetValue to color model
        /// results.
        /// </summary>
        private readonly byte[][] _colorIndex;
        private readonly RtBasicVariable _rootVariable;
        /// <summary>
        /// Row indices of the red, green and blue bands, set by Initialize; Apply and the draw
        /// methods index with them, so Initialize must run before rendering.
        /// </summary>
        private int[] _rgbBands;
        /// <summary>
        /// -1 selects the three-band RGB path in Apply, and zero or more selects a single row shown
        /// as gray.
        /// </summary>
        private int _grayIndex = -1;

        /// <summary>
        /// Kept separately so the setter can restore segmentation after a saturation variable
        /// turned it off.
        /// </summary>
        private readonly AbstractHolderSegmentation _rootSegmentation;
        /// <summary>
        /// One reusable byte line per predictor chunk, each sized from the predictor's line width,
        /// indexed by chunk number.
        /// </summary>
        private readonly RgbPredictionLine[] _predictionLines;

        private RtBasicVariable _variable;
        private AbstractHolderSegmentation _segmentation;
        private bool _forceBlend;               // Force to always use blend.

        // Override saturation color.
        private static readonly byte[] SaturationColor = { 255, 0, 0 };

        public RgbPredictionModeHandler(RtWorkflow workflow, RtFramePredictor predictor, ZalneTiaHeader header = null) : base(workflow)
        {
            RtPredictionMode.RgbModeSetup setup = (RtPredictionMode.RgbModeSetup)workflow.PredictionMode.Setup;
            VisualizationBlend = setup.Blend;

            // With a null predictor only the blend flag and color index are set, and the other
            // predictor-derived fields stay null.
            if (predictor != null)
            {
                predictor.Renderer = this;
                _predictionLines = new RgbPredictionLine[predictor.Chunks];
                for (int i = 0; i < _predictionLines.Length; i++)
                {
                    _predictionLines[i] = new RgbPredictionLine(predictor.LineWidth.Value);
                }
                foreach (RtModuleHolder variables in predictor.HolderList)
                {
                    _variables.AddRange(variables.RealtimeVariables);
                }

                _rootVariable = predictor.ReferenceHolder().RealtimeVariables[0];
                _variable = predictor.DefaultVariable();

                RtRawModuleHolder rawHolder = predictor.RawHolder;
                WorkflowInfo workflowInfo = predictor.WorkflowInfo;
                MaxSignal maxSignal = workflowInfo.MaxSignal;
                // Without camera info the camera id defaults to 0, which then selects the header
                // and dark reference.
                int cameraId = workflowInfo.Camera?.CameraId??0;
                RtReference reference = predictor.ReferenceHandler?.References;
                // A header passed to the constructor takes precedence over the one stored in the
                // references.
                ZalneTiaHeader header1 = header ?? reference?.BinaryHeader[cameraId];
                DarkReference darkReference = reference?.DarkReference[cameraId];
                int blocks = predictor.Blocks;

                // Without a header the saturation frame is filled with 1 (bands by line width),
                // otherwise it is the inverse of the header's RE frame.
                RtFrame saturationFrame = new(header1 is null ?
                    FloatFrame.CreateWithValue(predictor.BandCount.Value, predictor.LineWidth.Value, 1) :
                    RefFrame.CreateHeaderFrame(header1.RE, header1).Inverse(), blocks);
                RtFrame saturationMinFrame = new(GetMinMatrix(predictor, header1, darkReference), blocks);

                // Appended after the holder variables, so when NameAndId values match, the
                // setter's first-match search picks the holder variable.
                _variables.Add(new RtSaturationVariable(rawHolder, maxSignal, saturationFrame, saturationMinFrame, "Saturation#"));
                _variables.Add(new RtSaturationVariable(rawHolder, maxSignal, saturationFrame, saturationMinFrame, "Saturation#Band%", true));

                // We can allow this to be null, thus no segmentation available.
                FunctionTree.FunctionTreeNode node = predictor.AnalyseTree.GetBaseNode(workflow.SegmentationLevel);
                // A missing node, or a node whose function is not an AbstractHolderSegmentation,
                // leaves segmentation null, so Apply draws every pixel.
                if (node != null)
                {
                    if (node.Function is AbstractHolderSegmentation abstractSegmentation)
                    {
                        _segmentation = _rootSegmentation = abstractSegmentation;
                    }
                }
            }

            _colorIndex = ColorScalesHelper.Instance().CreateColorIndex(workflow.ColorScale);
        }

        /// <summary>
        /// Builds the lower bound for saturation in order of preference: the header background when
        /// it holds data, then the dark reference average when its column count matches the line
        /// width, and otherwise a new FloatFrame of bands by line width.
        /// </summary>
        private static FloatFrame GetMinMatrix(RtFramePredictor predictor, ZalneTiaHeader binaryHeader, DarkReference darkReference)
        {
            if (binaryHeader != null && ZalneTiaHelper.HasData(binaryHeader.background))
            {
                return RefFrame.CreateHeaderFrame(binaryHeader.background, binaryHeader, true);
            }
            if (darkReference != null)
            {
                AverageFrame average = darkReference.Average();
                if (predictor.LineWidth.Value == average.Columns.Value)
                {
                    return average;
                }
            }
            return new FloatFrame(predictor.BandCount.Value, predictor.LineWidth.Value);
        }

        /// <summary>
        /// Runs the base setup and then stores the RGB band rows, which every rendering path needs.
        /// </summary>
        public void Initialize(Runtime runtime, BreezeApi breezeApi, RgbBands inRgbBands, Runtime.FramePredictedEventHandler framePredictedEventHandler, bool createObjectShape)
        {
            Initialize(runtime, breezeApi, framePredictedEventHandler, createObjectShape);

            _rgbBands = inRgbBands.Array();
        }

        public override StreamFormat CreateStreamFormat(RtWorkflow rtWorkflow, Workflow workflow, WorkflowInfo workflowInfo)
        {
            List<Line> lines = new();

            // Raw is always the first property line and takes its range from the histogram scaled
            // by the max signal; radiance excludes reflectance, and absorbance is added only after
            // reflectance.
            AddPropertyLine(lines, "Raw", rtWorkflow.Histogram, workflowInfo.MaxSignal);

            if (workflowInfo.ConvertTo.Equals(RtWorkflow.ReferenceConvertTo.Radiance))
            {
                AddPropertyLine(lines, "Radiance", rtWorkflow.Histogram);
            }
            else if (workflowInfo.UseReferences)
            {
                AddPropertyLine(lines, "Reflectance", rtWorkflow.Histogram);
                if (workflowInfo.ConvertTo == RtWorkflow.ReferenceConvertTo.Absorbance)
                {
                    AddPropertyLine(lines, "Absorbance", rtWorkflow.Histogram);
                }
            }

            // The number of property lines is taken before PopulateStreamList adds to the same
            // list.
            int count = lines.Count;
            PopulateStreamList(workflow, lines, true, count);

            return CreateStreamFormat(rtWorkflow, workflowInfo, lines);
        }

        private static void AddPropertyLine(List<Line> lines, string name, RtWorkflow.ImageHistogram histogram, MaxSignal maxSignal = null)
        {
            // A missing max signal makes the histogram range use 1, and entry 0 becomes Min and
            // entry 1 becomes Max.
            float[] minMax = histogram.GetRange(maxSignal?.Value ?? 1);
            lines.Add(new Line
            {
                Type = "Property",
                LineType = BasePredictionLine.PredictionLineType.RgbVector,
                Name = name,
                Index = lines.Count,
                Min = minMax[0],
                Max = minMax[1],
            });
        }

        public override RtFrameStackList HandleFrame(List<RawFrame> frames)
        {
            // While the shutter is flagged closed no prediction happens, the frames are returned
            // for reuse at once, and null is returned.
            if (_shutterIsClosed)
            {
                // If we dont get any tron, we release the frames instantly, otherwise they are released in BreezeApi.
                for (int i = 0; i < frames.Count; i++)
                {
                    frames[i].Reuse();
                }

                return null;
            }

            RtFrameStackList frameStacks = BreezeApi.PredictFrameOnly(frames);
            // For each chunk, the chunk's RGB line is published on its own through the scratch
            // list before object identification runs on that chunk's stack.
            for (int chunk = 0; chunk < frameStacks.Count; chunk++)
            {
                RtFrameStack frameStack = frameStacks[chunk];
                _lines.Add(_predictionLines[chunk]);
                FramePredictedEventHandler(_lines, frameStack.PixelLine);
                _lines.Clear();
                BreezeApi.ObjectIdentification(frameStack, false);
            }

            return frameStacks;
        }

        /// <summary>
        /// Publishes the lines of stacks that are already predicted, without predicting or running
        /// object identification.
        /// </summary>
        public void HandleFrameStack(List<RtFrameStack> frameStacks)
        {
            for (int chunk = 0; chunk < frameStacks.Count; chunk++)
            {
                RtFrameStack frameStack = frameStacks[chunk];
                _lines.Add(_predictionLines[chunk]);
                FramePredictedEventHandler(_lines, frameStack.PixelLine);
                _lines.Clear();
            }
        }

        public void Apply(RtFrameStack frameStack, BlockInfo blockInfo)
        {
            // The block's column offset maps block-local pixels into the full line, at 3 bytes per
            // pixel, so offset 256 with pixel 0 writes bytes 768 to 770.
            byte[] line = _predictionLines[blockInfo.Chunk].Line;
            RtFrame rootFrame = _rootVariable.GetResultFrame(frameStack);
            PixelIndex offset = rootFrame.GetBlockLayout().GetColumnOffsetFor(blockInfo.Block);
            // Segmentation and variable are read once into locals, so the whole block is drawn
            // with a single selection.
            AbstractHolderSegmentation segmentation = _segmentation;
            RtBasicVariable variable = _variable;
            MathNet.Numerics.LinearAlgebra.Matrix<float> variableMatrix = variable.GetResultFrame(frameStack).GetMatrix(blockInfo.Block).Matrix;

            if (variable.Model)
            {
                MathNet.Numerics.LinearAlgebra.Matrix<float> rootMatrix = rootFrame.GetMatrix(blockInfo.Block).Matrix;

                // The segmentation path is tried first, and it falls back to drawing every pixel
                // when it reports no segmentation frame.
                if (segmentation != null)
                {
                    if (DrawVariableWithBackground(frameStack, line, offset, rootMatrix, variableMatrix, segmentation, variable, blockInfo))
                    {
                        return;
                    }
                }
                DrawVariable(line, offset, rootMatrix, variableMatrix, variable, blockInfo);
            }
            else
            {
                // The gray row is clamped to the last matrix row, so 300 with 224 rows uses row
                // 223, while -1 stays negative and selects the three-band path.
                int grayIndex = System.Math.Min(_grayIndex, variableMatrix.RowCount - 1);
                if (grayIndex < 0)
                {
                    // Single color channel.
                    int targetIndex = offset.Index * 3;
                    // Each pixel takes red, green and blue from the configured band rows, with
                    // GetValue converting each value for channel 0, 1 or 2.
                    for (int pixel = 0; pixel < variableMatrix.ColumnCount; pixel++)
                    {
                        line[targetIndex++] = variable.GetValue(variableMatrix[_rgbBands[0], pixel], 0);
                        line[targetIndex++] = variable.GetValue(variableMatrix[_rgbBands[1], pixel], 1);
                        line[targetIndex++] = variable.GetValue(variableMatrix[_rgbBands[2], pixel], 2);
                    }
                }
                else
                {
                    // Gray from red.
                    int targetIndex = offset.Index * 3;
                    for (int pixel = 0; pixel < variableMatrix.ColumnCount; pixel++)
                    {
                        // The left-hand indices are evaluated left to right, so the same gray
                        // value goes into three consecutive bytes and targetIndex moves on by 3.
                        line[targetIndex++] = line[targetIndex++] = line[targetIndex++] = variable.GetValue(variableMatrix[grayIndex, pixel]);
                    }
                }
            }
        }

        // If we have segmented nodes in the timeline, only draw exactly those pixels, otherwise just draw everything.
        // When we do an average over multiple lines, this will not work that well as there likely are multiple agglomerations.
        private bool DrawVariableWithBackground(RtFrameStack frameStack, byte[] line, PixelIndex offset, MathNet.Numerics.LinearAlgebra.Matrix<float> rootMatrix, MathNet.Numerics.LinearAlgebra.Matrix<float> variableMatrix, AbstractHolderSegmentation segmentation, RtBasicVariable variable, BlockInfo blockInfo)
        {
            // Returns false when no segmentation frame is available, so that Apply draws the whole
            // block instead.
            RtFrame segmentationFrame = segmentation.GetRealtimeFrame(frameStack);
            if (segmentationFrame == null)
            {
                return false;
            }

            // Draw only segmentation pixels.
            if (VisualizationBlend)
            {
                for (int x = 0; x < rootMatrix.ColumnCount; x++)
                {
                    int pixelIndex = offset.Index + x;
                    // Brightness from the root variable's green-band row serves as alpha for
                    // segmented pixels and as the gray value for the rest.
                    byte alpha = _rootVariable.GetValue(rootMatrix[_rgbBands[1], x], 1);

                    // Segmentation is looked up with the line-wide pixel index, while the matrices
                    // use the block-local column x.
                    if (segmentation.GetSegmentationValue(frameStack, segmentationFrame, pixelIndex))
                    {
                        SetTargetFrame(line, pixelIndex, variable.GetValue(variableMatrix, x, _colorIndex, alpha, blockInfo));
                    }
                    else
                    {
                        SetTargetFrame(line, pixelIndex, alpha);
                    }
                }
            }
            else
            {
                for (int x = 0; x < rootMatrix.ColumnCount; x++)
                {
                    int pixelIndex = offset.Index + x;

                    if (segmentation.GetSegmentationValue(frameStack, segmentationFrame, pixelIndex))
                    {
                        SetTargetFrame(line, pixelIndex, variable.GetValue(variableMatrix, x, _colorIndex, byte.MaxValue, blockInfo));
                    }
                    else
                    {
                        SetTargetFrame(line, pixelIndex, _rootVariable.GetValue(rootMatrix[_rgbBands[1], x], 1));
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Draws every pixel in color, scaled by root green-band brightness when blending is on or
        /// forced by a Saturation#Band selection, and at full intensity otherwise.
        /// </summary>
        private void DrawVariable(byte[] line, PixelIndex offset, MathNet.Numerics.LinearAlgebra.Matrix<float> rootMatrix, MathNet.Numerics.LinearAlgebra.Matrix<float> variableMatrix, RtBasicVariable variable, BlockInfo blockInfo)
        {
            if (VisualizationBlend || _forceBlend)
            {
                for (int x = 0; x < rootMatrix.ColumnCount; x++)
                {
                    int pixelIndex = offset.Index + x;
                    byte alpha = _rootVariable.GetValue(rootMatrix[_rgbBands[1], x], 1);
                    SetTargetFrame(line, pixelIndex, variable.GetValue(variableMatrix, x, _colorIndex, alpha, blockInfo));
                }
            }
            else
            {
                for (int x = 0; x < rootMatrix.ColumnCount; x++)
                {
                    int pixelIndex = offset.Index + x;
                    SetTargetFrame(line, pixelIndex, variable.GetValue(variableMatrix, x, _colorIndex, byte.MaxValue, blockInfo));
                }
            }
        }
        
        /// <summary>
        /// Writes three channel bytes for one pixel, so pixel 10 fills bytes 30, 31 and 32.
        /// </summary>
        private static void SetTargetFrame(byte[] line, PixelIndex p, byte[] value)
        {
            int index = p.Index * 3;
            line[index + 0] = value[0];
            line[index + 1] = value[1];
            line[index + 2] = value[2];
        }
        
        /// <summary>
        /// Writes one value into all three channels, which gives a gray pixel.
        /// </summary>
        private static void SetTargetFrame(byte[] line, PixelIndex p, byte value)
        {
            int index = p.Index * 3;
            line[index + 0] = value;
            line[index + 1] = value;
            line[index + 2] = value;
        }

        public override string VisualizationVariable
        {
            set
            {
                // The shared state is reset first so that no part of an earlier selection carries
                // over, and the root variable stays selected when no later branch matches.
                _grayIndex = -1;
                _rootVariable.Square = false;
                // Saturation variables turn segmentation off, and any other selection restores the
                // root segmentation.
                _segmentation = value.StartsWith("Saturation#") ? null : _rootSegmentation;
                _forceBlend = value.StartsWith("Saturation#Band");
                _variable = _rootVariable;

                if (value.StartsWith("Gray#"))
                {
                    // The text after the prefix is the row number, so Gray#12 gives row 12, and
                    // the variable stays the root variable.
                    _grayIndex = RtDataFormat.ToNumberInt(value[5..]);
                    return;
                }
                
                if (value.StartsWith("Rgb#"))
                {
                    // Rgb# keeps the root variable, and only Rgb#Square turns on its Square flag.
                    _variable.Square = value.Equals("Rgb#Square");
                    return;
                }

                // The first variable whose NameAndId equals the value is selected, and an unknown
                // name leaves the root variable selected.
                foreach (RtBasicVariable variable in _variables)
                {
                    if (variable.NameAndId == value)
                    {
                        _variable = variable;
                        return;
                    }
                }
            }
            // Returns the NameAndId of the current variable, which is the root variable after
            // Gray# or Rgb# selections.
            get => _variable.NameAndId;
        }

        public override string VisualizationVariableMinMax
        {
            set
            {
                // The min and max apply to the variable selected at that moment, so 0.1;0.9 calls
                // UpdateMinMax with 0.1 and 0.9, and any other number of parts is ignored.
                string[] minMax = value.Split(";");
                if (minMax.Length == 2)
                {
                    _variable.UpdateMinMax(new[]{RtDataFormat.ToNumberFloat(minMax[0]), RtDataFormat.ToNumberFloat(minMax[1])});
                }
            }
        }
    }
}
