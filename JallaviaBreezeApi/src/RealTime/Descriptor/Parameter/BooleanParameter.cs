/*
 * Holds a nullable boolean parameter value on top of a text parameter. The constructor, ValueBool,
 * ValueStr, SetValue and Parse all write one backing field, and the string views read it back.
 */
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Workflows;
using System;
using System.Xml;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

public class BooleanParameter : TextParameter
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private bool? _bvalue;

    /// <summary>
    /// The base gets empty text, so the boolean field is the only source of the value.
    /// </summary>
    public BooleanParameter(string name, bool defaultValue) : base(name, "")
    {
        _bvalue = defaultValue;
    }


    public override string NodeString => _bvalue.ToString();
    public override object ValueObj => _bvalue;

    public virtual bool? Op => _bvalue;

    public bool ValueBool
    {
        // A null value reads as false.
        get => _bvalue != null && _bvalue.Value;
        set => _bvalue = value;
    }

    public override void Parse(XmlNode pn)
    {
        base.Parse(pn);
        // The base parse fills Text first, which is then converted into the boolean value.
        ValueStr = Text;
    }

    public override string ValueStr
    {
        // Gives "true" or "false", or an empty string when null.
        get => "" + _bvalue.ToString().ToLowerInvariant();
        set
        {
            try
            {
                ValueBool = Convert.ToBoolean(value);
            }
            catch (Exception e)
            {
                // Text that is not a boolean is logged and the old value stays.
                Logger.Error(e);
            }
        }
    }

    public override bool SetValue(object value)
    {
        // Null clears the value; a non-boolean object makes the cast throw.
        _bvalue = (bool?)value;
        return true;
    }

    public object[] GetOptions(RtWorkflow rtWorkflow,
        Entry.Tree.FunctionTree.FunctionTreeNode node)
    {
        return new object[] { true, false };
    }

    public override string ToString()
    {
        return ValueStr;
    }
}
