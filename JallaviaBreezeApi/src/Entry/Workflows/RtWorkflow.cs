/*
 * Reads a workflow XML file whose root is "workflow" into entry data, a description, display and
 * reference settings, mandatory fields, identifiers, analyses and, through the partial ParseTree,
 * the analysis tree. Save writes those parts back in the same order and ends with SaveTree, so a
 * saved file can be read again by the same constructor. Factor lists are not stored: each read
 * rebuilds them from the analyses. ImageHistogram is immutable: Update returns a new instance, or
 * the same one when nothing changes.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    /// <summary>
    /// A workflow file: its entry data, settings, analyses and analysis tree. The file is read once
    /// in the constructor; Save writes the current state back to the same file.
    /// </summary>
    public partial class RtWorkflow : MasterCache.IMasterCacheInterface
    {
        /// <summary>
        /// Used both to check the root when reading and to create it when saving, so the two stay
        /// in step.
        /// </summary>
        private const string RootName = "workflow";

        /// <summary>
        /// An empty workflow, for reading measurements without one.
        /// </summary>
        public RtWorkflow()
        {
            // XmlFile stays null here, so Save on this instance throws instead of writing.
            EntryData = new EntryData("", null);
            Identifiers = new IdentifierList(null);
            AnalyseList = new AnalyseList(null);
        }

        /// <summary>
        /// A file that is no workflow, or has no id or a bad analysis, throws here.
        /// </summary>
        public RtWorkflow(string xmlFile, int maxWidth = 0)
        {
            XmlFile = xmlFile;
            MaxWidth = maxWidth;
            // The array lists the root element names the parser accepts.
            var root = XmlParserHelper.ParseXmlRootFromFile(xmlFile, [RootName]);
            // The name attribute wins; without one, a file named Sort.xml gives the name Sort.
            EntryData = new EntryData(root, root.GetName() ?? Path.GetFileNameWithoutExtension(xmlFile));
            // Only the first description element is read; a missing one gives an empty string.
            Description = root.GetNodeList("description").FirstOrDefault()?.InnerText ?? "";

            var settings = root.GetNodeList("settings").FirstOrDefault();
            // Without a settings element every setting keeps its initializer: NoConversion, level
            // 0, a maximum of 10, Jet not reversed and a default histogram.
            if (settings != null)
            {
                PredictionMode = new RtPredictionMode(settings.GetNodeList("predictionmode").FirstOrDefault());
                // The default is the enum's own name, so a missing attribute reads as
                // NoConversion, and unknown text throws from ParseConvertTo.
                ConvertTo = ParseConvertTo(settings.GetAttribute("convertto", nameof(ReferenceConvertTo.NoConversion))!);
                SegmentationLevel = settings.GetIntAttribute("segmentationlevel", 0);
                // bool.Parse accepts only true or false, in any case; any other text throws
                // FormatException.
                ApplyValueCorrection = bool.Parse(settings.GetAttribute("valuecorrection", "false")!);
                UseDarkRefAfter = bool.Parse(settings.GetAttribute("darkrefafter", "false")!);
                MaxSignalForReferences = (float)settings.GetDoubleAttribute("maxsignalforreferences", 10);
                ProjectId = settings.GetAttribute("projectid");
                DefaultUnit = settings.GetAttribute("unit");
                // Parse returns a default histogram when the element is absent.
                Histogram = ImageHistogram.Parse(settings.GetNodeList("histogram").FirstOrDefault());
                var colorScale = settings.GetNodeList("colorscale").FirstOrDefault();
                if (colorScale != null)
                {
                    // A colorscale element without a name keeps the current name, which here is
                    // still the initializer's Jet.
                    ColorScale = new ColorScaleSettings(colorScale.GetName() ?? ColorScale.Name,
                        bool.Parse(colorScale.GetAttribute("reverse", "false")!));
                }
            }

            // Field elements from every fields element are read into one list; mandatory defaults
            // to true and value to 0.
            foreach (var field in root.GetNodeList("fields").SelectMany(f => f.GetNodeList("field")))
            {
                Fields.Add(new Workflow.MandatoryField
                {
                    Name = field.GetName() ?? throw new XmlException("Field without name in " + xmlFile),
                    Mandatory = bool.Parse(field.GetAttribute("mandatory", "true")!),
                    Value = (float)field.GetDoubleAttribute("value", 0)
                });
            }

            // Identifiers and analyses receive null when their element is absent and handle it
            // themselves.
            Identifiers = new IdentifierList(root.GetNodeList("identifiers").FirstOrDefault());
            AnalyseList = new AnalyseList(root.GetNodeList("analyses").FirstOrDefault());
            // ParseTree and SaveTree are partial methods, so another part of this class may
            // implement them; without an implementation C# drops the calls.
            ParseTree(root);
        }

        /// <summary>
        /// Null only for the empty workflow; Save needs a file.
        /// </summary>
        public string? XmlFile { get; }

        public int MaxWidth { get; set; }

        public EntryData EntryData { get; }

        public string Name => EntryData.Name;

        public string Description { get; set; } = "";

        /// <summary>
        /// NoConversion means the workflow leaves the conversion to the caller.
        /// </summary>
        public ReferenceConvertTo ConvertTo { get; set; } = ReferenceConvertTo.NoConversion;

        public int SegmentationLevel { get; set; }

        /// <summary>
        /// Replaced while reading when a settings element exists; the null node gives the mode's
        /// own defaults.
        /// </summary>
        public RtPredictionMode PredictionMode { get; private set; } = new(null);

        public bool ApplyValueCorrection { get; set; }

        public bool UseDarkRefAfter { get; set; }

        public float MaxSignalForReferences { get; set; } = 10;

        public string? ProjectId { get; set; }

        public string? DefaultUnit { get; set; }

        public ImageHistogram Histogram { get; set; } = new();

        public ColorScaleSettings ColorScale { get; set; } = new("Jet", false);

        public List<Workflow.MandatoryField> Fields { get; } = [];

        /// <summary>
        /// The match is exact and case-sensitive; an unknown name gives null.
        /// </summary>
        public Workflow.MandatoryField? GetFieldValue(string name) => Fields.FirstOrDefault(f => f.Name == name);

        /// <summary>
        /// Frames are converted with the references unless the workflow says None.
        /// </summary>
        public bool HasReferenceValues => ConvertTo != ReferenceConvertTo.None;

        /// <summary>
        /// Null: the workflow takes no stray light off the frames.
        /// </summary>
        public StrayLightManager? StrayLightManager { get; set; }

        public IdentifierList Identifiers { get; }

        public AnalyseList AnalyseList { get; }

        /// <summary>
        /// A new one-item list holding this workflow is made on each read.
        /// </summary>
        public RtWorkflowList StudyList => [this];

        /// <summary>
        /// Evaluated lazily each time it is enumerated; analyses without a category factor are
        /// skipped.
        /// </summary>
        public IEnumerable<CategoryFactor> CategoryFactors =>
            AnalyseList.List.Where(a => a.CategoryFactor != null).Select(a => a.CategoryFactor!);

        public PropertyFactorList PropertyFactors
        {
            get
            {
                // Built anew on every read from all analyses in list order.
                var list = new PropertyFactorList();
                AnalyseList.List.ForEach(a => list.AddRange(a.PropertyFactors));
                return list;
            }
        }

        public FactorHolder FactorHolder
        {
            get
            {
                // Like PropertyFactors, a fresh holder is filled from every analysis on each read.
                var holder = new FactorHolder();
                AnalyseList.List.ForEach(a => holder.AddRange(a.FactorHolder));
                return holder;
            }
        }

        partial void ParseTree(XmlNode root);

        partial void SaveTree(XmlNode root);

        /// <summary>
        /// Writes the workflow back to its file.
        /// </summary>
        public void Save()
        {
            // Fails before anything is built, so an unsaved workflow leaves no partial file.
            if (XmlFile == null) throw new CodedException(CodedMessage.PropertiesError, "The workflow has no file");
            var document = new XmlDocument();
            var root = XmlParserHelper.AddRoot(RootName, document);
            EntryData.WriteXmlAttributes(root, "Workflow");
            root.AddElement("description", Description);

            var settings = root.AddElement("settings");
            // ParseConvertTo reads this value back, ignoring case.
            settings.SetAttribute("convertto", ConvertTo);
            PredictionMode.Save(settings);
            settings.SetAttribute("segmentationlevel", SegmentationLevel);
            // Booleans are written in lower case to match the defaults the constructor passes to
            // bool.Parse.
            settings.SetAttribute("valuecorrection", ApplyValueCorrection.ToString().ToLowerInvariant());
            settings.SetAttribute("darkrefafter", UseDarkRefAfter.ToString().ToLowerInvariant());
            settings.SetAttribute("maxsignalforreferences", MaxSignalForReferences);
            // Optional attributes are left out when null, so reading them back gives null again.
            if (ProjectId != null) settings.SetAttribute("projectid", ProjectId);
            if (DefaultUnit != null) settings.SetAttribute("unit", DefaultUnit);
            Histogram.Save(settings);
            // The colour scale is always written, even when it is the Jet default.
            var colorScale = settings.AddElement("colorscale");
            colorScale.SetAttribute("name", ColorScale.Name);
            colorScale.SetAttribute("reverse", ColorScale.Reverse.ToString().ToLowerInvariant());

            var fields = root.AddElement("fields");
            foreach (var field in Fields)
            {
                var element = fields.AddElement("field");
                element.SetAttribute("name", field.Name);
                element.SetAttribute("mandatory", field.Mandatory.ToString().ToLowerInvariant());
                element.SetAttribute("value", field.Value);
            }

            Identifiers.Save(root);
            AnalyseList.Save(root);
            SaveTree(root);
            // The document goes to disk only after SaveTree has added the tree.
            XmlParserHelper.Save(XmlFile, document);
        }

        /// <summary>
        /// Reads a conversion as written by ReferenceConvertTo.ToString, ignoring case.
        /// </summary>
        public static ReferenceConvertTo ParseConvertTo(string text) =>
            Enum.TryParse<ReferenceConvertTo>(text, true, out var convertTo)
                ? convertTo
                : throw new CodedException(CodedMessage.PropertiesError, "No such conversion: " + text);

        /// <summary>
        /// The workflow prints as its entry data.
        /// </summary>
        public override string ToString() => EntryData.ToString();

        /// <summary>
        /// What frames are converted to with the references. None keeps raw values; NoConversion
        /// is a workflow that sets nothing.
        /// </summary>
        public enum ReferenceConvertTo
        {
            /// <summary>
            /// Member order fixes the numeric values, None being 0; Enum.TryParse also accepts
            /// numeric text, so reordering changes what such text reads as.
            /// </summary>
            None,
            /// <summary>
            /// The value a workflow gets when its settings say nothing about conversion.
            /// </summary>
            NoConversion,
            Reflectance,
            Radiance,
            Absorbance,
            CITIOutput
        }

        /// <summary>
        /// As a record, two settings with the same name and flag compare equal.
        /// </summary>
        public record ColorScaleSettings(string Name, bool Reverse);

        /// <summary>
        /// How the client colours the results.
        /// </summary>
        public class Visualization
        {
            /// <summary>
            /// Empty by default, meaning no colour scale is named.
            /// </summary>
            public string ColorScale { get; set; } = "";
            public bool ReverseColors { get; set; }
        }

        /// <summary>
        /// How images are stretched for display: the percentage of pixels clipped at each end, the
        /// histogram resolution, whether the minimum is stretched too and whether each channel is
        /// stretched by itself. A fixed range replaces the stretch of property images.
        /// </summary>
        public class ImageHistogram
        {
            /// <summary>
            /// Every default comes from the NormalizeHistogram constants, the same ones Parse uses
            /// when the element is missing.
            /// </summary>
            public ImageHistogram(double percentage = NormalizeHistogram.DefaultHistogramPercentage,
                int bucketSize = NormalizeHistogram.DefaultHistogramBucketSize,
                bool normalizeMin = NormalizeHistogram.DefaultHistogramNormalizeMin,
                bool strechAll = NormalizeHistogram.DefaultHistogramStrechAll, float[]? range = null)
            {
                Percentage = percentage;
                BucketSize = bucketSize;
                NormalizeMin = normalizeMin;
                StrechAll = strechAll;
                Range = range;
            }

            public double Percentage { get; }
            public int BucketSize { get; }
            public bool NormalizeMin { get; }
            public bool StrechAll { get; }
            public float[]? Range { get; }

            /// <summary>
            /// The fixed range, else 0 to the maximum value.
            /// </summary>
            public float[] GetRange(float maxValue) => Range ?? [0f, maxValue];

            /// <summary>
            /// X-ray images have one channel: the channels share one stretch and the minimum is
            /// kept.
            /// </summary>
            public ImageHistogram Update(bool isXray) =>
                isXray ? new ImageHistogram(Percentage, BucketSize, false, false, Range) : this;

            /// <summary>
            /// Only whether the camera is an X-ray camera matters; the rest of the camera is not
            /// read.
            /// </summary>
            public ImageHistogram Update(Jallavia.Hardware.Device.Devices.Cameras.ICamera camera) => Update(camera.IsXrayCamera());

            internal static ImageHistogram Parse(XmlNode? node)
            {
                // A missing element gives the constructor defaults for every value, while a
                // present element without normalizemin or strechall reads them as true.
                if (node == null) return new ImageHistogram();
                // Without a range attribute Range stays null, so GetRange stretches from 0 to the
                // maximum value.
                var range = node.GetAttribute("range");
                return new ImageHistogram(
                    node.GetDoubleAttribute("percentage", NormalizeHistogram.DefaultHistogramPercentage),
                    node.GetIntAttribute("bucketsize", NormalizeHistogram.DefaultHistogramBucketSize),
                    bool.Parse(node.GetAttribute("normalizemin", "true")!),
                    bool.Parse(node.GetAttribute("strechall", "true")!),
                    range == null ? null : range.Split(';').Select(v => v.ToNumberFloat()).ToArray());
            }

            internal void Save(XmlNode parent)
            {
                var element = parent.AddElement("histogram");
                element.SetAttribute("percentage", Percentage);
                element.SetAttribute("bucketsize", BucketSize);
                element.SetAttribute("normalizemin", NormalizeMin.ToString().ToLowerInvariant());
                element.SetAttribute("strechall", StrechAll.ToString().ToLowerInvariant());
                // Values are joined with semicolons in invariant culture, so 0 and 4.5 become
                // "0;4.5", which Parse splits back; no attribute is written when Range is null.
                if (Range != null) element.SetAttribute("range", string.Join(";", Range.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            }
        }
    }
}
