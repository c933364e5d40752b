using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// Reads and writes a sample's reference values: a "variables" element with one "variable"
/// element per value, its "id" the factor's id and its text the value.
/// </summary>
public static class SampleVariableValueParser
{
    /// <summary>
    /// Values of factors the workflow does not have are skipped.
    /// </summary>
    public static void ParseVariables(FactorHolder factors, XmlNode variablesNode, Sample sample)
    {
        foreach (var variable in variablesNode.GetNodeList("variable"))
        {
            var factor = factors.FirstOrDefault(f => f.Uid == variable.GetAttribute("id"));
            if (factor != null && variable.InnerText.Length > 0)
            {
                sample.SampleValues.SetValue(factor, variable.InnerText.ToNumberFloat());
            }
        }
    }

    public static void CreateSampleVariablesNode(XmlElement sampleNode, Sample sample, RtWorkflow workflow)
    {
        var variablesNode = sampleNode.AddElement("variables");
        foreach (var factor in workflow.FactorHolder)
        {
            if (sample.SampleValues.GetValue(factor) is { } value)
            {
                variablesNode.AddElement("variable", value.ToString(CultureInfo.InvariantCulture)).SetAttribute("id", factor.Uid);
            }
        }
    }
}
