/*
 * Reads function tree lists from XML. The stream is parsed, and each child of the first top-level
 * node is handled in turn. Under each child, every "context" element becomes a FunctionTreeList
 * named after that element. All contexts under one node share a single function map, and
 * subclasses can supply their own list type through CreateFunctionGraph.
 */
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    public class FunctionTreeListMap
    {
        public virtual void Parse(XmlNode node)
        {
            Dictionary<string, AbstractBreezeFunction> functionHashMap = new Dictionary<string, AbstractBreezeFunction>();
            foreach (XmlNode child in Util.XmlProperties.XmlParserHelper.GetNodeList(node, "context", null))
            {
                var typeName = Util.XmlProperties.XmlParserHelper.GetName(child);
                var graph = CreateFunctionGraph();
                graph.Name = typeName;
                graph.Parse(this, child, functionHashMap);
            }
        }

        protected internal virtual FunctionTreeList CreateFunctionGraph()
        {
            return new FunctionTreeList();
        }

        public virtual void Parse(Stream stream)
        {
            XmlNodeList nodeList = Util.XmlProperties.XmlParserHelper.ParseXml(stream, null);
            ParseChilds(nodeList);
        }

        private void ParseChilds(XmlNodeList nodeList)
        {
            XmlNodeList childList = nodeList.Item(0).ChildNodes;
            for (int i = 0; i < childList.Count; i++)
            {
                Parse(childList.Item(i));
            }
        }
    }
}
