using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    /// <summary>
    /// A node that results and settings refer to by its "id" attribute; a node read without one
    /// gets a new id. Its function reads and writes its settings in the node's element.
    /// </summary>
    public class FunctionTreeNodeWithId : FunctionTreeNode
    {
        public string Id { get; set; } = Util.UniqueUid.UniqueId;

        public override void Parse(XmlNode functionElement)
        {
            base.Parse(functionElement);
            Id = functionElement.GetAttribute("id") ?? Id;
            Function.Parse(functionElement);
        }

        public override XmlNode Save(XmlNode node)
        {
            var element = base.Save(node);
            element.SetAttribute("id", Id);
            Function.Save((XmlElement)element);
            return element;
        }
    }
}
