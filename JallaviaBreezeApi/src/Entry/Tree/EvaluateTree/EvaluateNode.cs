/*
 * A tree node that hands evaluation, display text, XML parsing and saving to the AbstractEvaluate
 * function kept in its field. Evaluate, Parse and Save need that function to be set first.
 * Comparison, GetNodeString and ToString fall back to the base result, or to empty text, when no
 * function is set.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Tree.EvaluateTree
{
    public class EvaluateNode : FunctionTreeNode
    {
        private AbstractEvaluate _function;

        public override AbstractBreezeFunction Function
        {
            get => _function;
            // The cast throws InvalidCastException for a function that is not an AbstractEvaluate,
            // while null passes through.
            set => _function = (AbstractEvaluate)value;
        }

        public override bool Comparison
        {
            get
            {
                if (_function != null)
                {
                    return _function.Comparison;
                }

                return base.Comparison;
            }
        }

        public override double Evaluate(Samples.Sample sample)
        {
            return _function.Evaluate(this, sample);
        }

        public override string GetNodeString(bool simple)
        {
            if (_function == null)
            {
                return "";
            }

            return _function.GetNodeString(this, -1, false);
        }

        public override void Parse(XmlNode functionElement)
        {
            // The base node reads its part of the element first, and then the function reads its
            // own data from the same element.
            base.Parse(functionElement);
            _function.Parse(functionElement);
        }

        public override XmlNode Save(XmlNode node)
        {
            // The base call creates the element that the function then writes into, so the
            // function's data ends up inside this node's element.
            XmlElement childNode = (XmlElement)base.Save(node);
            _function.Save(childNode);
            return childNode;
        }

        public override string ToString()
        {
            if (_function == null)
            {
                return base.ToString();
            }

            return _function.ToString();
        }
    }
}
