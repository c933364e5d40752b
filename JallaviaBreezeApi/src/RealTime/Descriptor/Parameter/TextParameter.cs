using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// Parameter holding its value as text, stored in XML as &lt;param name="..."&gt;text&lt;/param&gt;.
    /// </summary>
    public class TextParameter : FunctionParameter
    {
        public TextParameter(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public TextParameter(string name, string label, string text, string description) : this(name, text)
        {
            Label = label;
            Description = description;
        }

        public string Text { get; protected set; }

        public string? Label { get; }

        public string? Description { get; }

        public override string ValueStr
        {
            get => Text;
            set => Text = value;
        }

        public override string NodeString => ValueStr;

        public override object ValueObj => ValueStr;

        /// <summary>
        /// The text as numbers separated by ';', e.g. "2;5;10".
        /// </summary>
        public float[] Values => Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// The text as a grid "rows x columns", e.g. "3x3" gives [3, 3].
        /// </summary>
        public int[] GridInt()
        {
            return Text.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Sets only the raw text; subclasses that keep a typed value convert it from Text.
        /// </summary>
        public override void Parse(XmlNode node)
        {
            Text = node.InnerText.Trim();
        }

        public override XmlElement Save(XmlElement functionElement)
        {
            var element = functionElement.AddElement("param", ValueStr);
            element.SetAttribute("name", Name);
            return element;
        }

        public override string ToString()
        {
            return ValueStr;
        }
    }
}
