/*
 * Generic parameter holding a list of expressions of type T. The list is read from and written to
 * XML "expression" child nodes, prepared against a camera and band names, and then tested against
 * a value. A subclass supplies CreateList to build each T from its node. The list is the only
 * state: Parse and Copy clear it before refilling, Add appends, and Evaluate succeeds as soon as
 * one expression contains the value.
 */
using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public abstract class ExpressionParameter<T,TBase> : TextParameter where T:Expression<TBase>
    {
        protected ExpressionParameter(string name = "expression", string text = "id")
            :base(name, text)
        {
        }

        protected internal abstract T CreateList(XmlNode node);

        private readonly List<T> _expressionLists = [];

        /// <summary>
        /// Writes a "param" element carrying this parameter's name, and each expression saves
        /// itself beneath it in list order; the base text value is not written.
        /// </summary>
        public override XmlElement Save(XmlElement functionElement)
        {
            var element = XmlParserHelper.AddElement(functionElement, "param");
            XmlParserHelper.SetAttribute(element, "name", Name);
            foreach (var expressionList in _expressionLists)
            {
                expressionList.Save(element);
            }
            return (element);
        }

        public override void Parse(XmlNode node)
        {
            // Clearing first makes Parse replace the earlier expressions rather than append to
            // them; the base Parse is not called, so the text value is left as it was.
            _expressionLists.Clear();
            foreach (var subNode in XmlParserHelper.ParseChildNodes(node, "expression"))
            {
                Add(CreateList(subNode));
            }
        }

        public void Add(T list)
        {
            _expressionLists.Add(list);
        }

        public virtual List<int> PrepareVariables(int cameraId, FunctionTreeNode node, BandNames bandNames)
        {
            // All expressions add to one shared list of variable ids, so the result gathers the
            // variables of every expression in list order.
            var allVarNames = new List<int>();
            foreach (var expression in _expressionLists)
            {
                expression.PrepareVariables(cameraId, node, bandNames, allVarNames, false);
            }
            return (allVarNames);
        }

        public bool Evaluate(TBase mf, int i)
        {
            // An empty list gives false, and evaluation stops at the first expression whose Inside
            // returns true.
            return (_expressionLists.Any(expression => expression.Inside(mf, i)));
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var expressionList in _expressionLists)
            {
                // Expressions are joined by '@'; for example, two expressions "a" and "b" give
                // "a@b".
                if (sb.Length > 0)
                    sb.Append('@');
                sb.Append(expressionList.GetExpression);
            }
            return (sb.ToString());
        }

        public override void Copy(FunctionParameter parameter)
        {
            _expressionLists.Clear();
            // The cast throws InvalidCastException when the source is a different parameter type;
            // each source expression is cloned with the source parameter as argument and then
            // added.
            foreach (var expressionListB in ((ExpressionParameter<T, TBase>)parameter).ExpressionLists)
            {
                Add((T)expressionListB.Clone(parameter));
            }
        }

        public virtual List<T> ExpressionLists => _expressionLists;
    }
}
