using Newtonsoft.Json;
using static Jallavia.Breeze.Api.Entry.Workflow;
using Jallavia.Breeze.Api.RealTime.Frames;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Line
{
    /// <summary>
    /// Base for the model-derived lines, with a factory that builds them from a frame stack.
    /// </summary>
    public abstract class PredictionLine : BasePredictionLine
    {

        public static List<BasePredictionLine> FromModelFrames(RtFrameStack frameStack, List<Analysis> analyses)
        {
            // 25 is only the starting capacity; the list grows as needed.
            var predictionLines = new List<BasePredictionLine>(25);

            for (int j = 0; j < analyses.Count; j++)
            {
                Analysis analysis = analyses[j];
                // Analyses with zero or negative PixelLineUsage produce no lines.
                if (analysis.PixelLineUsage <= 0) continue;
                RtModelFrame mf = frameStack.ModelFrame(analysis.Id);
                // An analysis with no model frame in this stack is skipped, so the output can have
                // fewer lines than analyses.
                if (mf == null) continue;
                // Lines are appended in analysis order, and within one frame in row order, which
                // fixes their byte order in the stream.
                AddPredictionLines(mf, analysis.IsSample, predictionLines);
            }

            return predictionLines;
        }

        /// <summary>
        /// Add the PredictionLines of the ModelFrame
        /// Note! Depends on the I-T-C pipe/model type
        ///  - Quantification = only cname wanted
        ///  - ITC = both canme and cnumber wanted
        ///  - else only cnumber/class
        ///  Note that this might change!
        /// </summary>
        /// <param name="modelFrame"></param>
        /// <param name="isSample"></param>
        /// <param name="predictionLines"></param>
        private static void AddPredictionLines(RtModelFrame modelFrame, bool isSample, List<BasePredictionLine> predictionLines)
        {
            switch (modelFrame.Type)
            {
                case RtModelFrame.ModelFrameType.Quantification:
                    // Quantification with any amount rows/columns
                    int rows = modelFrame.Rows.Value;
                    for (int i = 0; i < rows; i++)
                    {
                        predictionLines.Add(new QuantificationPredictionLine(modelFrame, i));
                    }

                    break;
                case RtModelFrame.ModelFrameType.ITC:
                    // Alt format, use cnumber and cname in the frame. Depends on the model type
                    predictionLines.Add(new ClassificationPredictionLine(modelFrame, isSample, 0));
                    predictionLines.Add(new QuantificationPredictionLine(modelFrame, 1));
                    break;

                default:
                    // Use class ids instead
                    predictionLines.Add(new ClassificationPredictionLine(modelFrame, isSample, 0));
                    break;
            }
        }

        public bool Equals(float[] line)
        {
            // Compares only as many values as the given array holds, so a shorter array can match,
            // and a longer one throws when an index passes the end of this line.
            return !line.Where((x, i) => x != GetFloatValue(i)).Any();
        }

        public static List<BasePredictionLine> Copy(List<BasePredictionLine> predictionLines)
        {
            // Each line decides how deep its copy is; quantification lines give back themselves.
            return predictionLines.Select(line => line.Copy()).ToList();
        }

    }
}
