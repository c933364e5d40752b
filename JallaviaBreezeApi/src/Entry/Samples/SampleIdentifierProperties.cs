using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// A sample's identifier values by identifier name, from its "identifiers" element.
/// </summary>
public class SampleIdentifierProperties
{
    private readonly Dictionary<string, string> _values = new();

    /// <summary>
    /// Only identifiers the workflow lists are kept.
    /// </summary>
    public void ParseIdentifiers(IdentifierList identifiers, XmlNode identifiersNode)
    {
        foreach (var idNode in identifiersNode.GetNodeList("id"))
        {
            var name = idNode.GetName();
            if (name != null && identifiers.List.Any(i => i.Name == name))
            {
                _values[name] = idNode.InnerText;
            }
        }
    }

    public string GetValue(IdentifierList.Identifier identifier) => _values.GetValueOrDefault(identifier.Name, "");

    public void Clear() => _values.Clear();

    public void SetValuesIfMissing(SampleIdentifierProperties other)
    {
        foreach (var (name, value) in other._values)
        {
            if (string.IsNullOrEmpty(_values.GetValueOrDefault(name))) _values[name] = value;
        }
    }
}
