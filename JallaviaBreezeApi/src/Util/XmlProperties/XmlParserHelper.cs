using System.Globalization;
using System.Xml;
using Jallavia.Breeze.Api.ErrorHandling;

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

    /// <summary>
    /// The top-level elements of the document (declarations and comments left out); with a name,
    /// only those so named.
    /// </summary>
    public static XmlNodeList ParseXml(Stream stream, string? rootName)
    {
        var document = new XmlDocument();
        document.Load(stream);
        return document.SelectNodes(rootName == null ? "/*" : "/" + rootName)!;
    }

    public static XmlNodeList ParseXmlNodeListFromFile(string file)
    {
        using var stream = File.OpenRead(file);
        return ParseXml(stream, null);
    }

    /// <summary>
    /// The first node whose name is one of the names; throws when the file has none of them.
    /// </summary>
    public static XmlNode ParseXmlRoot(XmlNodeList nodeList, string[] rootNames) =>
        nodeList.Cast<XmlNode>().FirstOrDefault(node => rootNames.Contains(node.Name))
        ?? throw new CodedException(CodedMessage.PropertiesError, "Missing root element " + string.Join(" or ", rootNames));

    public static XmlNode ParseXmlRootFromFile(string file, string[] rootNames) =>
        ParseXmlRoot(ParseXmlNodeListFromFile(file), rootNames);

    /// <summary>
    /// Creates the document's root element.
    /// </summary>
    public static XmlElement AddRoot(string name, XmlDocument document) => document.AddElement(name);

    public static void Save(string file, XmlDocument document) => document.Save(file);

    /// <summary>
    /// The child elements with the name, as GetNodeList without a type.
    /// </summary>
    public static List<XmlNode> ParseChildNodes(XmlNode node, string name) => node.GetNodeList(name);

    /// <summary>
    /// The default when the attribute is missing; text that is no number gives 0.
    /// </summary>
    public static int GetIntAttribute(this XmlNode node, string name, int defaultValue = 0) =>
        node.GetAttribute(name) is { } value ? value.ToNumberInt() : defaultValue;

    /// <summary>
    /// The default when the attribute is missing; text that is no number gives NaN.
    /// </summary>
    public static double GetDoubleAttribute(this XmlNode node, string name, double defaultValue = 0) =>
        node.GetAttribute(name) is { } value ? RtDataFormat.ToNumber(value) : defaultValue;
}
