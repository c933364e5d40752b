/*
 * Plain data types that carry a workflow to clients. RtWorkflow.ToWorkflow fills Analyses and
 * Visualization, and fills Descriptors, the segmentation fields and AnalyseTree only when the
 * analysis tree has a root. ValueDescriptor's values are fixed at construction; every other nested
 * type is settable properties with defaults, so a fresh instance can be sent as it is.
 */
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.Entry
{
    /// <summary>
    /// The client's view of a workflow (RtWorkflow.ToWorkflow): the analyses with their factors,
    /// the descriptors, the segmentation and the analysis tree.
    /// </summary>
    public class Workflow
    {
        public List<Analysis> Analyses { get; set; } = [];
        /// <summary>
        /// Empty, not null, when the analysis tree has no root, because ToWorkflow returns before
        /// filling it.
        /// </summary>
        public List<Descriptor> Descriptors { get; set; } = [];
        /// <summary>
        /// Both come from the segmentation node found for the tree's base node at the segmentation
        /// level, and both stay null when there is none or no tree root.
        /// </summary>
        public string? SegmentationId { get; set; }
        public string? SegmentationName { get; set; }
        /// <summary>
        /// Built recursively from the tree root by ToGraphNode, so it mirrors the whole tree,
        /// disabled nodes included.
        /// </summary>
        public GraphNode? AnalyseTree { get; set; }
        public RtWorkflow.Visualization? Visualization { get; set; }
        public string? Thumbnail { get; set; }

        public class Analysis
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Method { get; set; } = "";
            public bool IsSample { get; set; }
            /// <summary>
            /// Starts at Pixel unless set.
            /// </summary>
            public PixelLineUsageType PixelLineUsage { get; set; } = PixelLineUsageType.Pixel;
            /// <summary>
            /// Null for an analysis without a category.
            /// </summary>
            public List<Category>? Categories { get; set; }
            /// <summary>
            /// Null for an analysis without properties.
            /// </summary>
            public List<Property>? Properties { get; set; }

            /// <summary>
            /// None: not in the pixel stream; Object: results per object only.
            /// </summary>
            public enum PixelLineUsageType
            {
                None = 0,
                Pixel = 1,
                Object = 2
            }
        }

        public class Category
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public List<CategoryClass> Classes { get; set; } = [];
        }

        public class CategoryClass
        {
            public string Name { get; set; } = "";
            public string Color { get; set; } = "";
            /// <summary>
            /// The class's value index in its category factor (ValueIdx), which need not match its
            /// position in Classes.
            /// </summary>
            public int Index { get; set; }
        }

        public class Property
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public float Min { get; set; }
            public float Max { get; set; }
        }

        public class Descriptor
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            /// <summary>
            /// FactorId is null for a descriptor with no factor.
            /// </summary>
            public string? AnalysisId { get; set; }
            public string? FactorId { get; set; }
            /// <summary>
            /// Result and Thumbnail tell whether the descriptor's function has a result or a
            /// thumbnail at index 0.
            /// </summary>
            public bool Result { get; set; }
            public bool Thumbnail { get; set; }
        }

        public class ObjectDescriptor
        {
            public string Type { get; set; } = "";
            public string Name { get; set; } = "";
            public string DescriptorId { get; set; } = "";
            public int Index { get; set; }
            public string? Analyse { get; set; }
            public bool Result { get; set; }
            public bool Thumbnail { get; set; }
            public string? Id { get; set; }
            public List<Class>? Classes { get; set; }
        }

        public class ValueDescriptor
        {
            /// <summary>
            /// Fixed at construction; ToString gives for example "Area: 2.5", with the value
            /// formatted in the current culture.
            /// </summary>
            public ValueDescriptor(string name, string? analyse, float value)
            {
                Name = name;
                Analyse = analyse;
                Value = value;
            }

            public string Name { get; }
            public string? Analyse { get; }
            public float Value { get; }

            public override string ToString() => Name + ": " + Value;
        }

        /// <summary>
        /// A node of the analysis tree as the client shows it.
        /// </summary>
        public class GraphNode
        {
            /// <summary>
            /// Null for tree nodes that do not carry an id of their own; Type holds the node's
            /// function name.
            /// </summary>
            public string? Id { get; set; }
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public bool Enabled { get; set; } = true;
            public List<GraphNode> Children { get; set; } = [];
        }

        public class MandatoryField
        {
            public string Name { get; set; } = "";
            public bool Mandatory { get; set; } = true;
            public float Value { get; set; }
        }

        public class Settings
        {
            public PredictionMode PredictionMode { get; set; } = PredictionMode.Regular;
        }
    }
}
