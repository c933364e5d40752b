/*
 * Builds the prediction stream's line layout from a workflow's analyses and the object format from
 * its segmentation descriptors, then predicts batches of raw frames. The constructor reads the
 * workflow's prediction-mode setup. HandleFrame predicts a batch, reports each resulting stack
 * through the frame-predicted event, then runs object identification on it. OnCloseShutter and
 * OnOpenShutter toggle a shared flag: while the shutter is closed, HandleFrame recycles the frames
 * and returns null instead of predicting.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry;
using static Jallavia.Breeze.Api.Entry.RtPredictionMode;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Runtime.Util.Prediction.Format;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;

namespace Jallavia.Breeze.Runtime.PredictionModes {

    public class NormalPredictionModeHandler : PredictionModeHandler {
        /// <summary>
        /// Set by OnCloseShutter and cleared by OnOpenShutter; while true, HandleFrame skips
        /// prediction entirely.
        /// </summary>
        protected bool _shutterIsClosed;

        /// <summary>
        /// Invoked with each predicted stack after object identification has run on it, so a test
        /// sees the stack as HandleFrame leaves it.
        /// </summary>
        public System.Action<RtFrameStack> FrameStackCallbackForTest { get; set; }

        public NormalPredictionModeHandler(RtWorkflow workflow) {
            // The cast throws if the workflow's prediction mode carries a setup of any other type
            // than NormalModeSetup.
            var setup = (NormalModeSetup)workflow.PredictionMode.Setup;
            Chunks = setup.Chunks;
        }

        public override StreamFormat CreateStreamFormat(RtWorkflow rtWorkflow, Workflow workflow, WorkflowInfo workflowInfo) {
            return CreateStreamFormat(rtWorkflow, workflowInfo, PopulateStreamList(workflow, new List<global::Jallavia.Breeze.Runtime.Util.Prediction.Line.Line>(), false));
        }

        /// <summary>
        /// Appends one line for each analysis's first category and one for each of its properties,
        /// in analysis order, and returns the list it was given. Lines of object-only analyses get
        /// Index 0 and, with RGB mode off, take no stream line. Example with rgbMode false:
        /// analysis A (pixel, one category, two properties) then B (object-only, one property)
        /// gives A's category 0, A's properties 1 and 2, B's property 0, leaving streamLine at 3.
        /// </summary>
        protected static List<global::Jallavia.Breeze.Runtime.Util.Prediction.Line.Line> PopulateStreamList(Workflow workflow, List<global::Jallavia.Breeze.Runtime.Util.Prediction.Line.Line> lines, bool rgbMode, int streamLine = 0) {

            foreach(var analysis in workflow.Analyses) {
                bool objectOnly = analysis.PixelLineUsage == Workflow.Analysis.PixelLineUsageType.Object;

                if(analysis.Categories != null && analysis.Categories.Count > 0) {
                    // Only the first category becomes a line; any further categories of the
                    // analysis are ignored.
                    var category = analysis.Categories.First();
                    lines.Add(new global::Jallavia.Breeze.Runtime.Util.Prediction.Line.Line {
                        Type = "Category",
                        LineType = rgbMode? PredictionLine.PredictionLineType.Red : PredictionLine.PredictionLineType.NoMethod,
                        Name = category.Name,
                        Index = objectOnly ? 0 : streamLine,
                        Analyse = analysis.Id,
                        Method = analysis.Method,
                        Id = category.Id,
                        Classes = category.Classes.Select(c => new Class {
                            Name = c.Name,
                            Color = c.Color,
                            Value = c.Index
                        }).ToList(),
                        ObjectOnly = objectOnly
                    });
                    // Advances unless the line is object-only and RGB mode is off; in RGB mode
                    // even object-only lines advance the counter, though their own Index stays 0.
                    if(!objectOnly | rgbMode)
                        streamLine++;
                }

                if(analysis.Properties != null) {
                    foreach(var property in analysis.Properties) {
                        lines.Add(new global::Jallavia.Breeze.Runtime.Util.Prediction.Line.Line {
                            Type = "Property",
                            LineType = rgbMode? PredictionLine.PredictionLineType.Red : PredictionLine.PredictionLineType.NoPropertyMethod,
                            Name = property.Name,
                            Index = objectOnly? 0 : streamLine,
                            Analyse = analysis.Id,
                            Method = analysis.Method,
                            Id = property.Id,
                            Min = property.Min,
                            Max = property.Max,
                            ObjectOnly = objectOnly
                        });
                        if(!objectOnly | rgbMode) 
                            streamLine++;
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Maps every descriptor to exactly one ObjectDescriptor in input order, and Index numbers
        /// them 0, 1, 2 and so on, whatever type each becomes.
        /// </summary>
        public override ObjectFormat CreateObjectFormat(RtWorkflow rtWorkflow, Workflow workflow, WorkflowInfo workflowInfo) {
            var objectDescriptors = new List<Workflow.ObjectDescriptor>();
            int index = 0;

            foreach(var descriptor in workflow.Descriptors) {
                // A descriptor whose AnalysisId matches no analysis skips both checks below and is
                // emitted as Other with a null Analyse.
                var analysis = workflow.Analyses.FirstOrDefault(a => a.Id == descriptor.AnalysisId);
                if(analysis != null) {
                    if(analysis.Categories != null && analysis.Categories.Count > 0) {
                        // A null FactorId accepts the first category; a FactorId naming something
                        // else falls through to the property check.
                        if(descriptor.FactorId == null || analysis.Categories.First().Id == descriptor.FactorId) {
                            objectDescriptors.Add(new Workflow.ObjectDescriptor {
                                Type = "Category",
                                Name = descriptor.Name,
                                DescriptorId = descriptor.Id,
                                Index = index++,
                                Analyse = analysis.Id,
                                Result = descriptor.Result,
                                Thumbnail = descriptor.Thumbnail,
                                Id = analysis.Categories.First().Id,
                                Classes = analysis.Categories.First().Classes.Select(c => new Class {
                                    Name = c.Name,
                                    Color = c.Color,
                                    Value = c.Index
                                }).ToList()
                            });
                            continue;
                        }
                    }
                    // Takes the first property matching by name or by id; if that first match has
                    // an Id other than FactorId, the check below fails and the descriptor becomes
                    // Other.
                    var property = analysis.Properties?.FirstOrDefault(p => p.Name == descriptor.Name || p.Id == descriptor.FactorId);
                    if(property != null && property.Id == descriptor.FactorId) {
                        objectDescriptors.Add(new Workflow.ObjectDescriptor {
                            Type = "Property",
                            Name = descriptor.Name,
                            DescriptorId = descriptor.Id,
                            Index = index++,
                            Analyse = analysis.Id,
                            Result = descriptor.Result,
                            Thumbnail = descriptor.Thumbnail,
                            Id = property.Id
                        });
                        continue;
                    }
                }
                // The fallback uses the descriptor's own Id and attaches no classes.
                objectDescriptors.Add(new Workflow.ObjectDescriptor {
                    Type = "Other",
                    Name = descriptor.Name,
                    DescriptorId = descriptor.Id,
                    Analyse = analysis?.Id,
                    Result = descriptor.Result,
                    Thumbnail = descriptor.Thumbnail,
                    Id = descriptor.Id,
                    Index = index++
                });
            }

            return new ObjectFormat {
                Id = workflow.SegmentationId,
                Name = workflow.SegmentationName,
                Descriptors = objectDescriptors
            };
        }

        public override RtFrameStackList HandleFrame(List<RawFrame> frames) { 

            // With the shutter closed, each frame is handed back for reuse and the caller gets
            // null rather than an empty list.
            if(_shutterIsClosed) {
                for(int i = 0; i < frames.Count; i++)
                    // Reuse closed frames
                    frames[i].Reuse();
                return null;
            }

            // Entry i of the returned list is read as the result for frames[i].
            var rtFrameStackList = BreezeApi.PredictFrameOnly(frames);
            for(int i = 0; i < frames.Count; i++) {
                var rtFrameStack = rtFrameStackList[i];

                // For each stack: first report the prediction line to listeners, then run object
                // identification without optimization, then call the test hook.
                FramePredictedEventHandler?.Invoke(PredictionLine.FromModelFrames(rtFrameStack, Analyses), rtFrameStack.PixelLine);
                BreezeApi.ObjectIdentification(rtFrameStack, doOptimization: false);
                FrameStackCallbackForTest?.Invoke(rtFrameStack);
            }
            return rtFrameStackList;
        }

        public override void OnCloseShutter() {
            _shutterIsClosed = true;
        }

        public override void OnOpenShutter() {
            _shutterIsClosed = false;
        }
    }
}
