using System.Xml;

namespace Jallavia.Breeze.Api.Util.XmlProperties;

/// <summary>
/// Free-form properties kept as one XML element (e.g. a measurement's "settings"); a property name
/// is a path of child element names such as "logging/startDepth".
/// </summary>
public class SettingsXmlProperties(string rootName)
{
    private XmlElement _root = new XmlDocument().CreateElement(rootName);

    /// <summary>
    /// Takes the properties from a parsed element, which stays attached to its document.
    /// </summary>
    public void SetRootProperty(XmlNode node) => _root = (XmlElement)node;

    /// <summary>
    /// When the parsed parent had no properties element, an empty one is added to it and used.
    /// </summary>
    public void EnsureThatSettingsExists(XmlNode parent, bool exists)
    {
        if (!exists)
        {
            SetRootProperty(parent.AddElement(rootName));
        }
    }

    /// <summary>
    /// Writes a copy of the properties element below the parent.
    /// </summary>
    public void AddProperties(XmlDocument document, XmlNode parent) => parent.AppendChild(document.ImportNode(_root, true));

    public void SetPropertyBool(string name, bool value) => GetOrAddElement(name).InnerText = value ? "true" : "false";

    /// <summary>
    /// The default when the property is missing or holds no number.
    /// </summary>
    public double GetPropertyNumber(string name, double defaultValue)
    {
        var value = RtDataFormat.ToNumber(_root.SelectSingleNode(name)?.InnerText);
        return double.IsNaN(value) ? defaultValue : value;
    }

    private XmlNode GetOrAddElement(string name)
    {
        XmlNode node = _root;
        foreach (var part in name.Split('/'))
        {
            node = node.SelectSingleNode(part) ?? node.AddElement(part);
        }

        return node;
    }
}
