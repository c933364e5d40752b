using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// The identifiers a workflow asks for per sample (a batch or lot number, say), from its
/// "identifiers" element with one named "id" element each.
/// </summary>
public partial class IdentifierList
{
    public IdentifierList(XmlNode? node)
    {
        if (node == null) return;
        foreach (var idNode in node.GetNodeList("id"))
        {
            List.Add(new Identifier(idNode.GetName() ?? throw new XmlException("Identifier without name")));
        }
    }

    public List<Identifier> List { get; } = [];

    public void Save(XmlNode parent)
    {
        var element = parent.AddElement("identifiers");
        List.ForEach(i => element.AddElement("id").SetAttribute("name", i.Name));
    }

    public partial class Identifier
    {
        public Identifier(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
