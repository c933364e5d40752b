/*
 * Lets expression descriptors have their variables set by name from text.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Polynom;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public interface IExpressionDescriptor
{
    /// <summary>
    /// Every variable node with a matching name gets the parsed number, not just the first one; if
    /// none matches, the method throws.
    /// </summary>
    public void SetVariable(string variable, string value)
    {
        var found = false;
        foreach (var polyNode in GetVariables())
        {
            if (polyNode.Variable.Equals(variable))
            {
                polyNode.Num = RtDataFormat.ToNumberFloat(value);
                found = true;
            }
        }
        if (!found)
        {
            throw new System.Exception("Cannot find variable " + variable);
        }
    }

    List<RtPolyNode> GetVariables();
}
