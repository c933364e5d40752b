/*
 * Reads a trained model from its XML element: an optional semicolon-separated band list and one
 * RtModel per "rtmodel" child. Each RtModel holds three module setup lists, and each setup reads
 * named scalar, string, vector and matrix children on demand. Parsing uses the invariant culture.
 * A null node gives no band names and no models, and Save then writes nothing.
 */
using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime
{
    /// <summary>
    /// The trained model of an analysis, read from its "model" element: the band names it was
    /// trained on and one or more "rtmodel" elements, each with forward and reverse
    /// preprocessing and the named module setups.
    /// </summary>
    public class RtModelParameters
    {
        private readonly XmlNode? _node;

        public RtModelParameters(XmlNode? node)
        {
            _node = node;
            if (node == null) return;
            var bands = node.GetAttribute("bands");
            // An empty or missing "bands" attribute leaves BandNames null, which makes
            // AssertCompatible accept any camera.
            BandNames = string.IsNullOrEmpty(bands) ? null : new BandNames(bands.Split(';'));
            foreach (var modelNode in node.GetNodeList("rtmodel"))
            {
                Models.Add(new RtModel(modelNode));
            }
        }

        public BandNames? BandNames { get; }

        public IList<RtModel> Models { get; } = new List<RtModel>();

        /// <summary>
        /// The first model; analyses without a model element have none and this throws.
        /// </summary>
        public RtModel Model => Models.Count > 0 ? Models[0] : throw new CodedException(CodedMessage.ParameterError, "The analyse has no model");

        /// <summary>
        /// A model trained on other bands than the camera delivers cannot run: the count must
        /// match, and the names too when both sides have them.
        /// </summary>
        public void AssertCompatible(Analyse analyse, BandCount bandCount, BandNames? bandNames)
        {
            if (BandNames == null) return;
            // The count is checked first, so a mismatch in count is reported even when names are
            // present.
            if (BandNames.Count != bandCount.Value)
            {
                throw new CodedException(CodedMessage.ParameterError,
                    $"Analyse {analyse.Name} needs {BandNames.Count} bands, the camera gives {bandCount.Value}");
            }
            // Names are compared in order, and only when the camera supplies them.
            if (bandNames != null && !BandNames.SequenceEqual(bandNames))
            {
                throw new CodedException(CodedMessage.ParameterError,
                    $"Analyse {analyse.Name} was made for bands {BandNames.ToWavelength()}, the camera gives {bandNames.ToWavelength()}");
            }
        }

        public void Save(XmlNode parent)
        {
            // The node is imported as a deep copy into the parent's document before it is
            // appended.
            if (_node != null) parent.AppendChild(parent.OwnerDocument!.ImportNode(_node, true));
        }

        public class RtModel
        {
            public RtModel(XmlNode node)
            {
                Name = node.GetName() ?? "";
                // Only the first "forward", "reverse" or "modules" element counts; a missing one
                // gives an empty list.
                Forward = new RtModuleSetupList(node.GetNodeList("forward").FirstOrDefault());
                Reverse = new RtModuleSetupList(node.GetNodeList("reverse").FirstOrDefault());
                Modules = new RtModuleSetupList(node.GetNodeList("modules").FirstOrDefault());
            }

            public string Name { get; }
            public RtModuleSetupList Forward { get; }
            public RtModuleSetupList Reverse { get; }
            public RtModuleSetupList Modules { get; }

            public RtModuleSetup GetModule(string name) => Modules.GetModule(name);
        }

        public class RtModuleSetupList : List<RtModuleSetup>
        {
            public RtModuleSetupList(XmlNode? node)
            {
                if (node == null) return;
                AddRange(node.GetNodeList("module").Select(m => new RtModuleSetup(m)));
            }

            /// <summary>
            /// The first setup with that name is returned, so a later duplicate is never reached.
            /// </summary>
            public RtModuleSetup GetModule(string name) =>
                Find(m => m.Name == name) ?? throw new CodedException(CodedMessage.ParameterError, "The model has no module " + name);
        }

        /// <summary>
        /// The values of one module, each a child element named by its "name" attribute:
        /// "scalar" (value attribute), "string", "strings" (comma separated), "vector" (space
        /// separated) and "matrix" (rows attribute, values row by row).
        /// </summary>
        public class RtModuleSetup
        {
            private readonly XmlNode _node;

            public RtModuleSetup(XmlNode node)
            {
                _node = node;
                Name = node.GetName() ?? "";
            }

            public string Name { get; }

            /// <summary>
            /// The first child of the given kind whose name matches is used, and null is returned
            /// when there is none.
            /// </summary>
            private XmlNode? Value(string kind, string name) => _node.GetNodeList(kind).FirstOrDefault(n => n.GetName() == name);

            private XmlNode ValueOrThrow(string kind, string name) =>
                Value(kind, name) ?? throw new CodedException(CodedMessage.ParameterError, $"Module {Name} has no {kind} {name}");

            /// <summary>
            /// Without the scalar the default is returned; when present, the value attribute is
            /// parsed through RtDataFormat.
            /// </summary>
            public float GetScalarFloat(string name, float defaultValue) =>
                Value("scalar", name) is { } n ? RtDataFormat.ToNumberFloat(n.GetAttribute("value")!) : defaultValue;

            public double GetScalar(string name, double defaultValue) =>
                Value("scalar", name) is { } n ? double.Parse(n.GetAttribute("value")!, CultureInfo.InvariantCulture) : defaultValue;

            public int GetScalarInt(string name, int defaultValue) =>
                Value("scalar", name) is { } n ? n.GetAttribute("value")!.ToNumberInt() : defaultValue;

            public void SetScalar(string name, float value)
            {
                // An existing scalar of that name is overwritten in place; otherwise a new
                // "scalar" element is added, and the name is set in both cases.
                var n = Value("scalar", name) ?? _node.AddElement("scalar");
                n.SetAttribute("name", name);
                n.SetAttribute("value", value);
            }

            public string GetString(string name) => ValueOrThrow("string", name).InnerText;

            /// <summary>
            /// The text is split on commas with no trimming, so "a, b" gives "a" and " b".
            /// </summary>
            public List<string> GetStringArray(string name) => ValueOrThrow("strings", name).InnerText.Split(',').ToList();

            public double[] GetVector(string name) =>
                Numbers(ValueOrThrow("vector", name).InnerText).Select(v => (double)v).ToArray();

            /// <summary>
            /// The whole vector is parsed again on every call.
            /// </summary>
            public double GetVector(string name, int index) => GetVector(name)[index];

            public float[] GetVectorFloat(string name) => Numbers(ValueOrThrow("vector", name).InnerText);

            /// <summary>
            /// The cast truncates toward zero, so 2.7 becomes 2 and -1.5 becomes -1.
            /// </summary>
            public int[] GetVectorInt(string name) => GetVectorFloat(name).Select(v => (int)v).ToArray();

            public bool HasVector(string name) => Value("vector", name) != null;

            public FloatMatrix GetMatrix(string name)
            {
                var n = ValueOrThrow("matrix", name);
                var values = Numbers(n.InnerText);
                // Rows defaults to 1, and columns comes from integer division. For example, 7
                // values with rows 2 give a 2 x 3 matrix, and the seventh value is not read.
                var rows = n.GetIntAttribute("rows", 1);
                var columns = values.Length / rows;
                var matrix = new FloatMatrix(rows, columns);
                // Values are laid out row by row: with 3 columns, values[4] lands at row 1, column
                // 1.
                for (var r = 0; r < rows; r++)
                for (var c = 0; c < columns; c++)
                    matrix.Matrix[r, c] = values[r * columns + c];
                return matrix;
            }

            /// <summary>
            /// A null separator splits on any whitespace, and empty entries are dropped, so line
            /// breaks and repeated spaces between numbers are accepted.
            /// </summary>
            private static float[] Numbers(string text) =>
                text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
