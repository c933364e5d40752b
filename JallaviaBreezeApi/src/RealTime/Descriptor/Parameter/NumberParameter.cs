/*
 * Keeps the value as a double and derives its text from it, so the inherited Text serves only as
 * the raw text read from XML. Parse stores the trimmed text through the base class and then
 * converts it into the double. SetValue, GetValue and the int and float getters all read or write
 * that double.
 */
using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// Numeric parameter; its text form is the number in the invariant culture.
    /// </summary>
    public class NumberParameter : TextParameter
    {
        private double _value;

        public NumberParameter(string name, double defaultValue) : base(name, "")
        {
            _value = defaultValue;
        }

        public override object ValueObj => _value;

        public override int ValueInt => GetValueInt();

        public override string ValueStr
        {
            get => _value.ToString(CultureInfo.InvariantCulture);
            // Only the double changes here and Text stays as parsed, so Save, which writes
            // ValueStr, writes the number's invariant form.
            set => _value = RtDataFormat.ToNumber(value);
        }

        public override void Parse(XmlNode node)
        {
            base.Parse(node);
            ValueStr = Text;
        }

        public override bool SetValue(object value)
        {
            _value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return true;
        }

        public override double GetValue()
        {
            return _value;
        }

        public float GetValueFloat()
        {
            return (float)_value;
        }

        public int GetValueInt()
        {
            // The cast truncates toward zero, e.g. 2.7 gives 2 and -2.7 gives -2.
            return (int)_value;
        }
    }
}
