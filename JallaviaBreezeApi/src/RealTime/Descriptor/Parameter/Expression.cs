using System.Xml;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Polynom;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// One expression text, stored in XML as an "expression" element. Its variables are the
    /// subclass's own (IdArray) and bands, written as 'B' and the band name, e.g. B800; a band
    /// variable reads the value of that band.
    /// </summary>
    public abstract class Expression<T>
    {
        private string _expression = "";

        protected Expression()
        {
        }

        protected Expression(XmlNode node)
        {
            Set(node.InnerText.Trim());
        }

        public RtPolynomParser Parser { get; private set; } = new();

        public List<BandNode> BandList { get; private set; } = [];

        public string GetExpression => _expression;

        public RtPolyNode Root => Parser.Root;

        /// <summary>
        /// The text is parsed again by PrepareVariables.
        /// </summary>
        public void Set(string expression)
        {
            _expression = expression;
        }

        /// <summary>
        /// The variables the subclass supplies, in the order it fills their values.
        /// </summary>
        protected internal abstract RtPolyNode[] IdArray();

        public abstract bool Inside(T value, int p);

        /// <summary>
        /// Called for each variable of the expression that is neither supplied by IdArray nor a
        /// band.
        /// </summary>
        protected internal virtual void PrepareVariable(FunctionTreeNode node, RtPolyNode idNode)
        {
        }

        /// <summary>
        /// Parses the expression over the subclass's variables and resolves the band variables;
        /// the index of every band used is added once to bandIndices. With throwIfUnknown a
        /// variable that is neither supplied nor a band is an error.
        /// </summary>
        public void PrepareVariables(int cameraId, FunctionTreeNode node, BandNames bandNames, List<int> bandIndices, bool throwIfUnknown)
        {
            var ids = IdArray();
            Parser = new RtPolynomParser(_expression, ids);
            BandList = [];
            foreach (var idNode in Parser.IdList.Where(idNode => idNode.Included && !ids.Contains(idNode)))
            {
                var band = BandIndex(idNode.Variable!, bandNames);
                if (band >= 0)
                {
                    BandList.Add(new BandNode(idNode, band));
                    if (!bandIndices.Contains(band))
                    {
                        bandIndices.Add(band);
                    }
                    continue;
                }

                PrepareVariable(node, idNode);
                if (throwIfUnknown)
                {
                    throw new CodedException(CodedMessage.ParameterError, $"Unknown variable {idNode.Variable} in expression {_expression} (camera {cameraId})");
                }
            }
        }

        private static int BandIndex(string variable, BandNames bandNames)
        {
            return variable.Length > 1 && variable[0] == 'B' ? bandNames.GetIndexByName(variable[1..], true) : -1;
        }

        /// <summary>
        /// The copy keeps the text; it must be prepared again before it is evaluated.
        /// </summary>
        public virtual Expression<T> Clone(FunctionParameter parameter)
        {
            var clone = (Expression<T>)MemberwiseClone();
            clone.Parser = new RtPolynomParser();
            clone.BandList = [];
            return clone;
        }

        public void Save(XmlElement element)
        {
            element.AddElement("expression", _expression);
        }
    }

    /// <summary>
    /// A band variable of an expression and the index of the band it reads.
    /// </summary>
    public class BandNode(RtPolyNode node, int band)
    {
        public RtPolyNode Node { get; } = node;

        public int Band { get; } = band;
    }
}
