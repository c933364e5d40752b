/*
 * Zeroes every pixel of a measurement's raw cube that lies outside the chosen segmentation
 * samples. The workflow is loaded from the "XmlFile" argument, and its nodes are looked up by the
 * "SegIds" list. Pixels inside the shapes of each node's samples are marked as kept. If a
 * prediction cube exists, kept pixels whose prediction value matches the node's segmentation class
 * are unmarked again. The cube is then rewritten in place, with all bands of unmarked pixels set
 * to 0, and a "PixelMask" transform is recorded. The dark and white references are left as they
 * are.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformMaskPixels
    {
        public static void TransformImages(IBreezeProgress progress, Measurement measurement, CommandArgs args)
        {
            progress.InfoText = "Applying pixel mask to " + measurement.Name;
            RtWorkflow workflow = new RtWorkflow(args.GetValueOrThrowException("XmlFile"), 0);
            var functions = workflow.AnalyseTree.GetNodesById(new List<string>(args.GetValueOrThrowException("SegIds").Split(";")));
            var rawHeader = measurement.RawFile.ReadHeader();
            // The matrix is indexed [frame][pixel across the line], so a shape's Y is the frame
            // and its X is the column. A pixel is kept only if some sample shape sets it to true.
            var includedMatrix = Util.RectangularArrays.ReturnRectangularBoolArray(rawHeader.FrameCount.Value, rawHeader.LineWidth.Value);

            var predictionRawHeader = default(RawHeader);
            var predictionFrames = default(List<RawFrame>);
            if (measurement.PredictionRawFile.Exists)
            {
                predictionRawHeader = measurement.PredictionRawFile.ReadHeader();
                predictionFrames = measurement.PredictionRawFile.ReadFrames();
            }

            foreach (var function in functions)
            {
                var samples = measurement.RootSample.GetSamples(function.Id);
                foreach (var sample in samples)
                {
                    var pPath = sample.SamplePath;
                    var paths = pPath.Paths;
                    foreach (var path in paths)
                    {
                        var graph = SamplePath.CreateGraphicsPath(path);
                        var pixels = SamplePath.GetShapePixels(graph);
                        foreach (var pixel in pixels)
                        {
                            includedMatrix[pixel.Y][pixel.X] = true;
                        }
                    }

                    // The exclusion pass runs over the whole matrix after each sample, not only
                    // over that sample's pixels. So a pixel excluded under one function can be
                    // marked again by a later function's shapes, and is then tested only against
                    // that later function's layer.
                    if (predictionFrames != null)
                    {
                        var bandLayer = GetBandLayer(predictionRawHeader.BandNames, function.Analyse, function.Factor);
                        if (bandLayer >= 0)
                        {
                            // This cast throws if the node's function is not an
                            // AbstractSegmentation. In the prediction band, pixels equal to 0, or
                            // to 1 for an inverse segmentation, are dropped.
                            int pixelType = ((AbstractSegmentation)function.Function).IsInverse ? 1 : 0;
                            for (var i = 0; i < predictionFrames.Count; i++)
                            {
                                var predictionFrame = predictionFrames[i];
                                bool[] rows = includedMatrix[i];
                                for (var w = 0; w < predictionFrame.Columns.Value; w++)
                                {
                                    if (rows[w])
                                    { //only check if it is included
                                        // The float prediction is truncated to int before the
                                        // comparison, so 0.9 counts as 0.
                                        var pixelValue = (int)predictionFrame[bandLayer, w];
                                        if (pixelValue == pixelType)
                                        {
                                            rows[w] = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Mask(progress, measurement.RawFile, includedMatrix);
            measurement.MetaDataProperties.Add("Transform", "PixelMask");
            measurement.Save();

            measurement.CleanUp();
        }

        /// <summary>
        /// Builds the prediction band name from analyse.Uid, adding "_" and a factor Uid if there
        /// is one. Without a factor, a sample method's CategoryFactor Uid is added instead. For
        /// example, Uid "A" with factor "F" looks up "A_F". A null analyse, or a name that is not
        /// found, gives -1.
        /// </summary>
        public static int GetBandLayer(BandNames names, Analyse analyse, Factor factor)
        {
            if (analyse == null) return -1;
            var sb = new StringBuilder();
            sb.Append(analyse.Uid);
            if (factor != null)
            {
                sb.Append('_');
                sb.Append(factor.Uid);
            }
            else if (analyse.Method.IsSample)
            {
                CategoryFactor categoryFactor = analyse.CategoryFactor;
                if (categoryFactor != null)
                {
                    sb.Append('_');
                    sb.Append(categoryFactor.Uid);
                }
            }
            int num = names.GetIndexByName(sb.ToString(), true);
            if (num >= 0)
            {
                return num;
            }
            return -1;
        }

        /// <summary>
        /// Frames are fully loaded before the same file is reopened for writing. Each frame is
        /// changed in place and written back, so the header is not rewritten, since the dimensions
        /// are unchanged.
        /// </summary>
        static void Mask(IBreezeProgress progress, IRawFile rawFile, bool[][] includedMatrix)
        {
            var frames = rawFile.ReadFrames();
            var rawHeaderBytes = rawFile.ReadRawHeader();
            var rawHeader = rawFile.ReadHeader();
            var bCount = rawHeader.BandCount.Value;
            var fCount = rawHeader.FrameCount.Value;

            using var rfw = new RawFileFrameWriter(rawFile.File, rawHeader);
            rfw.WriteRawHeader(rawHeaderBytes);
            progress.SetMaximumAndReset(fCount);

            for (var f = 0; f < fCount; f++)
            {
                var frame = frames[f];
                bool[] rows = includedMatrix[f];
                var columns = frame.Columns.Value;
                // Despite its name, row walks the columns of the frame, which are the pixels
                // across the line.
                for (var row = 0; row < columns; row++)
                {
                    if (!rows[row])
                    {
                        for (var b = 0; b < bCount; b++)
                        {
                            frame[b, row] = 0;
                        }
                    }
                }

                rfw.WriteFrame(frame);
                progress.IncStep(1);
            }
        }
    }
}
