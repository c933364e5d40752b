/*
 * Reads a workflow's prediction mode from an optional "predictionmode" element, builds the setup
 * object that fits the mode, maps the mode onto the workflow's PredictionMode setting and writes
 * it back. The constructor and Save use the same attributes: mode and chunks for every mode, blend
 * only for Rgb, and buffersize and linebinning only for ObjectToPixels. A missing element gives
 * Normal mode with one chunk.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry
{
    public enum RtPredictionModeType
    {
        Normal,
        ObjectToPixels,
        Rgb
    }

    /// <summary>
    /// How a workflow predicts, from the "predictionmode" element of its settings (Normal with one
    /// chunk when there is none); each mode has its own setup.
    /// </summary>
    public class RtPredictionMode
    {
        public RtPredictionMode(XmlNode? node)
        {
            // The name is parsed without regard to case, so "rgb" selects Rgb; a name that is not
            // in the enum throws.
            Mode = Enum.Parse<RtPredictionModeType>(node?.GetAttribute("mode", nameof(RtPredictionModeType.Normal)) ?? nameof(RtPredictionModeType.Normal), true);
            var chunks = node?.GetIntAttribute("chunks", 1) ?? 1;
            // A null node always yields Normal, so the node is present in the Rgb and
            // ObjectToPixels arms.
            Setup = Mode switch
            {
                RtPredictionModeType.Rgb => new RgbModeSetup
                {
                    Chunks = chunks,
                    Blend = bool.Parse(node!.GetAttribute("blend", "false")!)
                },
                RtPredictionModeType.ObjectToPixels => new ObjectToPixelsPipelineSetup
                {
                    Chunks = chunks,
                    BufferSize = node!.GetIntAttribute("buffersize", 0),
                    LineBinning = node.GetIntAttribute("linebinning", 1)
                },
                _ => new NormalModeSetup { Chunks = chunks }
            };
        }

        public RtPredictionModeType Mode { get; }

        public ModeSetup Setup { get; }

        /// <summary>
        /// Normal maps to Regular, as does any value not listed.
        /// </summary>
        public Workflow.Settings CreateSettings() => new()
        {
            PredictionMode = Mode switch
            {
                RtPredictionModeType.Rgb => PredictionMode.Rgb,
                RtPredictionModeType.ObjectToPixels => PredictionMode.ObjectToPixels,
                _ => PredictionMode.Regular
            }
        };

        public void Save(XmlNode parent)
        {
            var element = parent.AddElement("predictionmode");
            element.SetAttribute("mode", Mode);
            element.SetAttribute("chunks", Setup.Chunks);
            // A Normal setup matches no case here and writes only mode and chunks.
            switch (Setup)
            {
                case RgbModeSetup rgb:
                    element.SetAttribute("blend", rgb.Blend.ToString().ToLowerInvariant());
                    break;
                case ObjectToPixelsPipelineSetup pipeline:
                    element.SetAttribute("buffersize", pipeline.BufferSize);
                    element.SetAttribute("linebinning", pipeline.LineBinning);
                    break;
            }
        }

        public abstract class ModeSetup
        {
            public int Chunks { get; set; } = 1;
        }

        public class NormalModeSetup : ModeSetup
        {
        }

        /// <summary>
        /// A test for NormalModeSetup is also true for an Rgb setup, which adds only the blend
        /// flag.
        /// </summary>
        public class RgbModeSetup : NormalModeSetup
        {
            public bool Blend { get; set; }
        }

        public class ObjectToPixelsPipelineSetup : ModeSetup
        {
            /// <summary>
            /// Lines per buffer; positive and even.
            /// </summary>
            public int BufferSize { get; set; }

            public int LineBinning { get; set; } = 1;
        }
    }
}
