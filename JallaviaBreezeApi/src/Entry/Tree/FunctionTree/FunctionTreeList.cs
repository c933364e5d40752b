/*
 * A named, ordered list of function trees. The trees are read from the "graph" children of an XML
 * element, each is built as an EvaluationTree, and each gets this list as its parent. Perform runs
 * the descriptor calculation on every tree for one sample, in the order the trees were added.
 * Cloning is not supported.
 */
using System.Collections;
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    public class FunctionTreeList : IEnumerable<AbstractFunctionTree>, ICloneable
    {
        private readonly IList<AbstractFunctionTree> _functionGraphList = new List<AbstractFunctionTree>();

        public void AddChild(AbstractFunctionTree functionGraph)
        {
            // The parent is set before the tree is added, so no tree sits in the list without its
            // parent link.
            functionGraph.Parent = this;
            _functionGraphList.Add(functionGraph);
        }

        public string Name { get; set; }

        /// <summary>
        /// Every tree built here receives the same function map.
        /// </summary>
        public void Parse(FunctionTreeListMap holder, XmlNode node, Dictionary<string, AbstractBreezeFunction> functionHashMap)
        {
            foreach (XmlNode childElement in Util.XmlProperties.XmlParserHelper.GetNodeList(node, "graph", null))
            {
                AddChild(CreateChild(childElement, functionHashMap));
            }
        }

        private static AbstractFunctionTree CreateChild(XmlNode child, Dictionary<string, AbstractBreezeFunction> functionHashMap)
        {
            return new EvaluationTree(child, functionHashMap);
        }

        public void Perform(Samples.Sample sample, RealTime.RtFramesAndRefs framesAndRefs)
        {
            // Each tree is cast to EvaluationTree, so any other subtype throws
            // InvalidCastException; no spatial object is passed.
            foreach (var graph in this)
            {
                ((EvaluationTree)graph).CalculateDescriptors(sample, framesAndRefs, null);
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public object Clone()
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<AbstractFunctionTree> GetEnumerator()
        {
            return _functionGraphList.GetEnumerator();
        }
    }
}
