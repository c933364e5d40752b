/*
 * Abstract base for descriptor parameters. Subclasses parse and save XML and keep their value as
 * text. The base supplies default object, int and double views, sets values through ToString, and
 * copies from another parameter by way of its ValueObj.
 */
using System.Xml;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public abstract class FunctionParameter
    {
        public abstract void Parse(XmlNode node);
        public abstract XmlElement Save(XmlElement functionElement);
        public virtual string ValueStr { get; set; }

        public virtual string NodeString => null;

        public string Name { get; protected set; }

        public virtual object ValueObj => null;

        public virtual int ValueInt => 0;

        public virtual bool SetValue(object value)
        {
            // A null value would throw here; Copy only calls this with a non-null value.
            ValueStr = value.ToString();
            return (true);
        }

        public virtual double GetValue()
        {
            return (0);
        }

        public virtual void Copy(FunctionParameter parameter)
        {
            // Any exception from reading or setting the value is swallowed, leaving this parameter
            // in whatever state SetValue reached.
            try
            {
                var valueObj = parameter.ValueObj;
                if (valueObj != null)
                {
                    SetValue(valueObj);
                }
            }
            catch
            {
                // ignored
            }
        }

        public override string ToString()
        {
            return (Name + " = " + ValueStr);
        }
    }
}
