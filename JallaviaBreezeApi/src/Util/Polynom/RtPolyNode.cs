/*
 * Node of a parsed expression tree. Type holds either a code from RtPolynomInterfaceFields or an
 * operator character, Left and Right hold the operands, and Num holds a literal or a variable's
 * current value. Variable nodes carry a name and are shared by every reference in one parse, so
 * setting Num once changes each use. Clone, Param and the Format methods walk or render the tree.
 */
using System.Globalization;

namespace Jallavia.Breeze.Api.Util.Polynom
{
    public class RtPolyNode : ICloneable
    {
        public int Id;
        public string? Variable;
        public RtPolyNode? Left;
        public float Num;
        public RtPolyNode? Right;
        public int Type;

        public RtPolyNode(int type, float num)
        {
            Type = type;
            Num = num;
        }

        public RtPolyNode(string variable, float num=0.0f)
        {
            Type = 6; // Type has to be 6 for Id token.
            Variable = variable;
            Num = num;
        }

        public RtPolyNode(RtPolyNode? left, int type, RtPolyNode right)
        {
            Left = left;
            Type = type;
            Right = right;
        }
        
        /// <summary>
        /// Deep-copies the subtrees; a variable node reached twice is copied twice, so the copy no
        /// longer has one shared node per name.
        /// </summary>
        public object Clone()
        {
            var clone = (RtPolyNode)MemberwiseClone();
            if (Left != null)
            {
                clone.Left = (RtPolyNode)Left.Clone();
            }

            if (Right != null)
            {
                clone.Right = (RtPolyNode)Right.Clone();
            }

            return clone;
        }
        public bool HasChildren()
        {
            return Left != null || Right != null;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, e.g. 2.5 prints "2.5" in any
        /// locale.
        /// </summary>
        public string FormatNum
        {
            get { return Num.ToString(CultureInfo.InvariantCulture); }
        }

        public object?[] Param
        {
            get
            {
                var list = new List<object>();
                CreateParam(list);
                return list.ToArray();
            }
        }

        public object Value
        {
            get { return Num; }
        }

        public string? ValueStr
        {
            get
            {
                return Value switch
                       {
                           double v => RtDataFormat.ToString(v, 6),
                           object[] v => string.Join(',', v),
                           double?[] v => string.Join(',', v),
                           double[] v => string.Join(',', v.Select(o => o.ToString(CultureInfo.InvariantCulture))),
                           _ => Value?.ToString()
                       };
            }
        }

        public virtual bool Included { get; set; }
        public sbyte Field { get; set; }

        /// <summary>
        /// Flattens a comma tree left to right into argument values: ',' nodes only recurse, '#'
        /// nodes add the string "#", and any other node adds its Num.
        /// </summary>
        protected internal void CreateParam(IList<object> list)
        {
            switch (Type)
            {
                case '#':
                    list.Add("#");
                    break;
                case ',':
                    Left?.CreateParam(list);
                    Right?.CreateParam(list);
                    break;
                default:
                    list.Add(Value);
                    break;
            }
        }

        /// <summary>
        /// Variable nodes print as name and value, e.g. "PolyNode: X=2".
        /// </summary>
        public override string? ToString()
        {
            return Type == RtPolynomInterfaceFields.Id ? $"PolyNode: {Variable}={Num}" : base.ToString();
        }

        public string? Format()
        {
            return Type switch
                   {
                       RtPolynomInterfaceFields.Id => Variable,
                       RtPolynomInterfaceFields.Num => FormatNum,
                       _ => FormatType()
                   };
        }

        /// <summary>
        /// Turns the single-character codes the parser substitutes back into operator text, e.g.
        /// ']' gives "&gt;=" and '!' gives "&lt;&gt;"; any other code prints as its character, such
        /// as '+'.
        /// </summary>
        public string FormatType()
        {
            return Type switch
                   {
                       ']' => ">=",
                       '[' => "<=",
                       '!' => "<>",
                       '&' => "and",
                       '|' => "or",
                       _ => ""+(char) Type
                   };
        }
    }
}
