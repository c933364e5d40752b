/*
 * Boolean parameter kept in a nullable field and exposed both as a bool and as lower-case text.
 * XML parsing routes the node text through the text setter, so bad text is logged instead of
 * thrown.
 */
using System.Xml;
using NLog;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class BoolParameter : TextParameter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private bool? _bvalue;

        public BoolParameter(string name, bool defaultValue = false) : base(
            name, "")
        {
            _bvalue = defaultValue;
        }

        /// <summary>
        /// Uses Nullable&lt;bool&gt;.ToString, so this gives "True" or "False" with a capital
        /// letter, unlike ValueStr, and an empty string when the field is null.
        /// </summary>
        public override string NodeString => (_bvalue.ToString());

        public virtual bool? Op => _bvalue;

        public override object ValueObj => _bvalue;

        public bool ValueBool
        {
            // A null field reads as false.
            get => (_bvalue.HasValue && _bvalue.Value);
            set => _bvalue = value;
        }

        public override void Parse(XmlNode pn)
        {
            base.Parse(pn);
            ValueStr = Text;
        }

        public override string ValueStr
        {
            get => (_bvalue.ToString().ToLowerInvariant());
            set
            {
                try
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case; other text such as
                    // "1" or "yes" throws FormatException, which is logged, and the old value
                    // stays.
                    ValueBool = Convert.ToBoolean(value);
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        public override bool SetValue(object value)
        {
            // Non-bool values fail the cast with InvalidCastException; null sets the field to
            // null.
            _bvalue = (bool?)value;
            return (true);
        }

        public override string ToString()
        {
            return (ValueStr);
        }
    }
}
