/*
 * Reads one analysis from its XML element and writes it back with Save. The id and the method are
 * required and throw XmlException when missing, the name falls back to the id, and version and
 * reuse are optional. The first category element and every property element become factors in
 * FactorHolder, the category first. ModelType and ModelMethod are closed sets of shared instances,
 * so they can be compared with ==.
 */
using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Analyses
{
    /// <summary>
    /// A model of the workflow: its method, the factors it predicts (one category and/or
    /// properties) and the model parameters the holders are built from.
    /// </summary>
    public class Analyse
    {
        public Analyse(XmlNode node)
        {
            Uid = node.GetAttribute("id") ?? throw new XmlException("Analyse without id");
            Name = node.GetName() ?? Uid;
            var method = node.GetAttribute("method") ?? throw new XmlException("Analyse " + Uid + " without method");
            Method = ModelMethod.ValueOf(method);
            Version = node.GetAttribute("version");
            // bool.Parse accepts only "true" or "false" in any letter case, and any other text
            // throws FormatException.
            Reuse = bool.Parse(node.GetAttribute("reuse", "false")!);

            // Only the first category element is read, and it goes into FactorHolder before the
            // properties, so GetFactor returns the category when a property shares its uid.
            var categoryNode = node.GetNodeList("category").FirstOrDefault();
            if (categoryNode != null)
            {
                CategoryFactor = new CategoryFactor(categoryNode);
                FactorHolder.Add(CategoryFactor);
            }

            foreach (var propertyNode in node.GetNodeList("property"))
            {
                var property = new PropertyFactor(propertyNode);
                PropertyFactors.Add(property);
                FactorHolder.Add(property);
            }

            // When the node has no model element, FirstOrDefault gives null and that null is
            // passed to RtModelParameters.
            ModelParameters = new RtModelParameters(node.GetNodeList("model").FirstOrDefault());
        }

        public string Uid { get; }
        public string Name { get; set; }
        public ModelMethod Method { get; }
        public string? Version { get; set; }
        public bool Reuse { get; set; }
        public CategoryFactor? CategoryFactor { get; }
        public PropertyFactorList PropertyFactors { get; } = [];
        public FactorHolder FactorHolder { get; } = [];
        public RtModelParameters ModelParameters { get; }

        /// <summary>
        /// Searches FactorHolder in order and returns the first factor with that uid, or null when
        /// none matches.
        /// </summary>
        public Factor? GetFactor(string uid) => FactorHolder.FirstOrDefault(f => f.Uid == uid);

        public void Save(XmlNode parent)
        {
            var element = parent.AddElement("analyse");
            element.SetAttribute("id", Uid);
            element.SetAttribute("name", Name);
            element.SetAttribute("method", Method);
            // Version is written only when set and reuse only when true, so reading the saved
            // element gives back null and false for the omitted ones.
            if (Version != null) element.SetAttribute("version", Version);
            if (Reuse) element.SetAttribute("reuse", "true");
            CategoryFactor?.Save(element, "category");
            PropertyFactors.ForEach(p => p.Save(element, "property"));
            ModelParameters.Save(element);
        }

        public override string ToString() => Name;

        /// <summary>
        /// The constructor is private, so these four instances are the only ones, and Values lists
        /// them in declaration order.
        /// </summary>
        public sealed class ModelType
        {
            public static readonly ModelType Classification = new(InnerEnum.Classification);
            public static readonly ModelType Quantification = new(InnerEnum.Quantification);
            public static readonly ModelType Sample = new(InnerEnum.Sample);
            public static readonly ModelType Clustering = new(InnerEnum.Clustering);

            private ModelType(InnerEnum value)
            {
                Value = value;
            }

            public static List<ModelType> Values { get; } = [Classification, Quantification, Sample, Clustering];

            public readonly InnerEnum Value;

            public override string ToString() => Value.ToString();

            public enum InnerEnum
            {
                Classification,
                Quantification,
                Sample,
                Clustering
            }
        }

        /// <summary>
        /// The method decides the holder that runs the model; its type follows from the name
        /// (Classification..., Quantification..., Sample...).
        /// </summary>
        public sealed class ModelMethod
        {
            /// <summary>
            /// One instance is built for each enum value when the type is first used, so ValueOf
            /// always returns the same object for a value and == comparisons work.
            /// </summary>
            private static readonly Dictionary<ModelMethodEnum, ModelMethod> ByValue =
                Enum.GetValues<ModelMethodEnum>().ToDictionary(v => v, v => new ModelMethod(v));

            private ModelMethod(ModelMethodEnum value)
            {
                Value = value;
                var name = value.ToString();
                // The type comes from the name's prefix. "QuantificationPls" gives Quantification
                // and "SamplePca" gives Sample. "SimcaClassification", "ClassificationCluster" and
                // every other name give Classification, so no method maps to Clustering.
                Type = name.StartsWith("Quantification") ? ModelType.Quantification
                    : name.StartsWith("Sample") ? ModelType.Sample
                    : ModelType.Classification;
            }

            public readonly ModelMethodEnum Value;
            public ModelType Type { get; }
            public bool IsClassification => Type == ModelType.Classification;
            public bool IsSample => Type == ModelType.Sample;

            public static ModelMethod ValueOf(ModelMethodEnum value) => ByValue[value];

            /// <summary>
            /// The parse ignores letter case, so "quantificationpls" gives the QuantificationPls
            /// instance. A name that is not a member throws XmlException.
            /// </summary>
            public static ModelMethod ValueOf(string name) =>
                Enum.TryParse<ModelMethodEnum>(name, true, out var value)
                    ? ByValue[value]
                    : throw new XmlException("No such model method: " + name);

            public override string ToString() => Value.ToString();

            /// <summary>
            /// Members are numbered by their position, and a numeric method string parses to the
            /// member at that number ("1" gives QuantificationPls), so inserting a member shifts
            /// the meaning of such strings.
            /// </summary>
            public enum ModelMethodEnum
            {
                ClassificationPlsDa,
                QuantificationPls,
                QuantificationUnmixing,
                SamplePca,
                SimcaClassification,
                ClassificationCurveSeparation,
                ClassificationUsgs,
                ClassificationRuntime,
                QuantificationRuntime,
                QuantificationExpression,
                ClassificationExpression,
                ClassificationSam,
                QuantificationSaturation,
                QuantificationMwl,
                ClassificationANN,
                SampleRuntime,
                QuantificationPca,
                ClassificationCluster,
                ClassificationDataSlicing,
                ClassificationRgb,
                ClassificationObject
            }
        }
    }
}
