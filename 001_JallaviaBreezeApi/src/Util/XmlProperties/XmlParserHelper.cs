using System.Globalization;
using System.Xml;

namespace Jallavia.Breeze.Api.Util.XmlProperties;

/// <summary>
/// Reads and writes the elements and attributes of the workflow and measurement XML files; callers
/// use these as static helpers or as extension methods on XmlNode.
/// </summary>
public static class XmlParserHelper
{
    /// <summary>
    /// Appends a new child element, with the text as its content when given.
    /// </summary>
    public static XmlElement AddElement(this XmlNode parent, string name, string? text = null)
    {
        var document = parent as XmlDocument ?? parent.OwnerDocument!;
        var element = document.CreateElement(name);
        if (text != null)
        {
            element.InnerText = text;
        }

        parent.AppendChild(element);
        return element;
    }

    /// <summary>
    /// The direct child elements with the name, in document order; with a type, only those whose
    /// "type" attribute equals it.
    /// </summary>
    public static List<XmlNode> GetNodeList(this XmlNode node, string name, string? type = null) =>
        node.ChildNodes.Cast<XmlNode>()
            .Where(child => child.NodeType == XmlNodeType.Element && child.Name == name && (type == null || child.GetAttribute("type") == type))
            .ToList();

    /// <summary>
    /// Null (or the default) when the node has no such attribute.
    /// </summary>
    public static string? GetAttribute(this XmlNode node, string name, string? defaultValue = null) =>
        node.Attributes?[name]?.Value ?? defaultValue;

    public static string? GetName(this XmlNode node) => node.GetAttribute("name");

    /// <summary>
    /// Numbers are written in the invariant culture; null writes an empty value.
    /// </summary>
    public static void SetAttribute(this XmlNode node, string name, object? value) =>
        ((XmlElement)node).SetAttribute(name, Convert.ToString(value, CultureInfo.InvariantCulture));
}
