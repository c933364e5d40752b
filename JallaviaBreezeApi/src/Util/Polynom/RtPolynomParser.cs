/*
 * Recursive-descent parser that turns an expression string into an RtPolyNode tree and evaluates
 * it as a float. Parse rewrites two-character comparisons into single characters, then keeps one
 * token of lookahead from RtLexikator in _curId. Expression handles +, -, | and &; Term handles *,
 * /, %, ^ and all comparisons at one tighter level; Factor handles literals, parentheses, unary
 * minus, functions and variables. Variables live in _idList as one shared node per name, and
 * Evaluate reads each one's Num, so callers can set values and evaluate again without reparsing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using static Jallavia.Breeze.Api.Util.Polynom.RtPolynomInterfaceFields;

namespace Jallavia.Breeze.Api.Util.Polynom;

public class RtPolynomParser : IRtPolynomInterface
{
    private const int Method = 2001;
    private const int VariableArray = 2003;
    private const int Tag = 2004;
    private const int If = 3001;
    private const int While = 3002;
    private const int Foreach = 3003;
    private const int End = 3004;
    private const int ExpressionId = 4001;

    private RtPolyNode _root;
    private int _curId = -1;
    private readonly RtLexikator _lexikator = new RtLexikator();
    private readonly List<RtPolyNode> _idList = new List<RtPolyNode>();

    public RtPolynomParser()
    {

    }

    public RtPolynomParser(string polynom, RtPolyNode[]? idarray = null) : this()
    {
        Parse(polynom, idarray);
    }

    /// <summary>
    /// Any positive result counts as true; 0 and negatives are false.
    /// </summary>
    public bool EvaluateRelation()
    {
        return RecExecute(_root) > 0.0;
    }

    public float Evaluate()
    {
        return RecExecute(_root);
    }

    public RtPolyNode Parse(string polynom, RtPolyNode[]? idarray)
    {
        // Drops variables from an earlier parse, so names resolve only to this expression's nodes
        // and to the supplied array.
        _idList.Clear();

        if (string.IsNullOrEmpty(polynom))
        {
            throw new RtPolynomException("Expression is empty");
        }

        // Replaced before lexing so the lexer sees one-character operators; "<>" and "!=" both
        // become '!'.
        polynom = polynom.Replace(">=", "]");
        polynom = polynom.Replace("<=", "[");
        polynom = polynom.Replace("<>", "!");
        polynom = polynom.Replace("!=", "!");

        if (idarray != null)
        {
            _idList.AddRange(idarray);
        }

        // Supplied variables start unmarked, and Factor sets Included on each one the expression
        // references, so afterwards Included shows which supplied variables are used.
        if (idarray != null)
        {
            foreach (var id in idarray)
            {
                id.Included = false;
            }
        }

        _lexikator.Polynom = polynom;
        // Primes the lookahead; every parse method expects _curId to already hold its first token.
        _curId = _lexikator.TokenId;

        while (_curId != Done) _root = Expression();

        return _root;
    }

    public string Polynom => _lexikator.Polynom;

    /// <summary>
    /// Lowest precedence, left-associative: "1-2-3" becomes (1-2)-3 = -4.
    /// </summary>
    protected internal RtPolyNode Expression()
    {
        var node = Term();
        while (_curId is (int)'+' or (int)'-' or (int)'|' or '&')
        {
            var type = Match(_curId);
            node = new RtPolyNode(node, type, Term());
        }

        return node;
    }

    protected internal RtPolyNode Factor()
    {
        int nodetype;
        RtPolyNode node;

        switch (_curId)
        {
            case '(':
                Match('(');
                node = new RtPolyNode(null, Parentheses, Expression());
                Match(')');
                return node;
            // Unary minus binds to the following factor only, so "-2^2" is (-2)^2 = 4.
            case '-':
                Match('-');
                return new RtPolyNode(null, UMinus, Factor());
            case Sin:
            case Cos:
            case Log:
            case Sqrt:
            case Exp:
            case INTEGER:
            case ROUND:
            case Log10:
                // Functions require parentheses and keep their argument in Right with Left null,
                // which is where RecExecute and Write look for it.
                nodetype = _curId;
                Match(nodetype);
                Match('(');
                node = new RtPolyNode(null, nodetype, Expression());
                Match(')');
                return node;
            case Num:
                node = new RtPolyNode(_curId, _lexikator.Double);
                Match(_curId);
                return node;
            case RtPolynomInterfaceFields.String:
                // A bare string literal becomes a new variable node named by its text and is not
                // stored in _idList, so its Num stays 0.
                node = new RtPolyNode(_lexikator.Variable);
                Match(_curId);
                return node;
            case Inf:
                node = new RtPolyNode(Num, float.PositiveInfinity);
                Match(_curId);
                return node;
            case AVG:
                {
                    Match(_curId);
                    Match('(');
                    // The node is named from the first token inside the parentheses, e.g.
                    // AVG(TEMP) gives "AVG#TEMP"; the parsed argument tree is discarded, though
                    // variables in it are still marked Included.
                    var varName = "AVG#" + _lexikator.Variable;
                    node = GetIdNode(varName);
                    Expression();
                    node.Included = true;
                    Match(')');
                    return node;
                }

            case VAR:
                {
                    Match(_curId);
                    Match('(');
                    var name = _lexikator.Variable;
                    Match(RtPolynomInterfaceFields.String);
                    Match(',');

                    // Read before Match, because Match replaces the token text.
                    var value = _lexikator.Double;
                    Match(Num);

                    // The name joins the prefix, the name after StringHelper.RemoveSpace and the
                    // number in invariant culture, e.g. value 2.5 gives a name ending in "_2.5";
                    // Num is preset to that number.
                    var varName = "VAR" + StringHelper.RemoveSpace(name) + "_" + value.ToString(CultureInfo.InvariantCulture);
                    node = GetIdNode(varName);
                    node.Num = value;
                    node.Included = true;
                    Match(')');
                    return node;
                }

            case Id:
                // Names come upper-cased from the lexer and GetIdNode compares them exactly, so
                // supplied nodes match only under upper-case names.
                node = GetIdNode(_lexikator.Variable);
                node.Included = true;
                Match(_curId);
                return node;
            case RANGE:
                node = GetIdNode(_lexikator.Variable);
                node.Included = true;
                node.Type = RANGE;
                Match(_curId);
                return node;
            default:
                throw new RtPolynomException("Syntax error: " + _lexikator.Polynom);
        }
    }

    /// <summary>
    /// Linear search by exact name; an unknown name gets a new node appended, so every later
    /// reference returns the same instance.
    /// </summary>
    protected internal RtPolyNode GetIdNode(string id)
    {
        foreach (var n in _idList)
            if (n.Variable.Equals(id))
            {
                return n;
            }

        var node = new RtPolyNode(id);
        _idList.Add(node);
        return node;
    }

    public virtual IList<RtPolyNode> IdList => _idList;

    /// <summary>
    /// Fails unless the lookahead is the expected code; otherwise fetches the next token and
    /// returns the matched code, which callers reuse as the node type. A missing closing bracket,
    /// for example, reports Missing match ")".
    /// </summary>
    protected internal int Match(int id)
    {
        if (_curId == id)
        {
            _curId = _lexikator.TokenId;
        }
        else
            throw new RtPolynomException("Missing match \"" + GetIdName(id) + "\"");

        return id;
    }

    /// <summary>
    /// Unknown types evaluate to 0. Log, Log10 and Sqrt return 0 for arguments at or below zero,
    /// so log(-1) gives 0.
    /// </summary>
    private static float RecExecute(RtPolyNode node)
    {
        // Comparisons and and/or return 1 or 0, with any value above 0 counting as true; and/or
        // short-circuit, so -1 AND X is 0 without evaluating X. '=' uses CompareTo, which treats
        // NaN as equal to NaN. INTEGER truncates toward zero, ROUND rounds halves to even (2.5
        // gives 2), and '%' truncates both sides to int first, e.g. 7.9 % 3 gives 1, throwing on a
        // zero divisor.
        return node.Type switch
        {
            '+' => RecExecute(node.Left) + RecExecute(node.Right),
            '-' => RecExecute(node.Left) - RecExecute(node.Right),
            '*' => RecExecute(node.Left) * RecExecute(node.Right),
            '/' => RecExecute(node.Left) / RecExecute(node.Right),
            '=' => RecExecute(node.Left).CompareTo(RecExecute(node.Right)) == 0 ? 1 : 0,
            '!' => RecExecute(node.Left).CompareTo(RecExecute(node.Right)) != 0 ? 1 : 0,
            '&' => RecExecute(node.Left)> 0.0 && RecExecute(node.Right) > 0 ? 1 : 0,
            '|' => RecExecute(node.Left) > 0 || RecExecute(node.Right) > 0 ? 1 : 0,
            '>' => RecExecute(node.Left) > RecExecute(node.Right) ? 1 : 0,
            '<' => RecExecute(node.Left) < RecExecute(node.Right) ? 1 : 0,
            ']' => RecExecute(node.Left) >= RecExecute(node.Right) ? 1 : 0,
            '[' => RecExecute(node.Left) <= RecExecute(node.Right) ? 1 : 0,
            Parentheses => RecExecute(node.Right),
            Sin => MathF.Sin(RecExecute(node.Right)),
            Cos => MathF.Cos(RecExecute(node.Right)),
            Log => RecExecute(node.Right) > 0 ? MathF.Log(RecExecute(node.Right)) : 0,
            Log10 => RecExecute(node.Right) > 0 ? MathF.Log10(RecExecute(node.Right)) : 0,
            Sqrt => RecExecute(node.Right) > 0 ? MathF.Sqrt(RecExecute(node.Right)) : 0,
            Exp => MathF.Exp(RecExecute(node.Right)),
            INTEGER => (int)RecExecute(node.Right),
            ROUND => MathF.Round(RecExecute(node.Right)),
            '^' => MathF.Pow(RecExecute(node.Left), RecExecute(node.Right)),
            '%' => (int)RecExecute(node.Left) % (int)RecExecute(node.Right),
            UMinus => -RecExecute(node.Right),
            Num => node.Num,
            Id => node.Num,
            RtPolynomInterfaceFields.Variable => node.Num,
            RANGE => RecExecute(node.Left)/node.Right.Num,
            _ => 0
        };
    }

    /// <summary>
    /// Binds tighter than Expression but puts comparisons and ^ at the same level as *, all
    /// left-associative: "1+2&gt;2" is 1+(2&gt;2) = 1 and "2*3^2" is (2*3)^2 = 36.
    /// </summary>
    protected internal RtPolyNode Term()
    {
        var node = Factor();

        while (_curId is (int)'*' or (int)'%' or (int)'/' or '=' or '!' or '>' or '<' or ']' or '[' or '^')
        {
            var type = Match(_curId);
            node = new RtPolyNode(node, type, Factor());
        }

        return node;
    }

    private static string GetIdName(int id)
    {
        return id switch
        {
            Method => "Method",
            RtPolynomInterfaceFields.Variable => "Variable",
            VariableArray => "Variable Array",
            Tag => "Tag",
            If => "If",
            While => "While",
            Foreach => "Foreach",
            End => "End",
            ExpressionId => "Expression",
            _ => ((char)id).ToString()
        };
    }

    public virtual RtPolyNode Root => _root;

    /// <summary>
    /// Depth-first search for a node type anywhere under Root, e.g. Contains(Sin) tells whether the
    /// expression calls SIN; Root must first be set by a parse.
    /// </summary>
    public bool Contains(int type)
    {
        return Contains(Root, type);
    }

    private bool Contains(RtPolyNode node, int type)
    {
        if (node.Type == type)
        {
            return true;
        }

        if (node.Left != null && Contains(node.Left, type))
        {
            return true;
        }

        if (node.Right != null && Contains(node.Right, type))
        {
            return true;
        }

        return false;
    }

    public override string? ToString()
    {
        var sb = new StringBuilder();
        Write(Root, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Rebuilds the expression text in order: left subtree, this node, right subtree. Function
    /// nodes print their name and an opening bracket before the argument and close it after; binary
    /// operators print with spaces, so SIN(X)+2 renders as "sin(X) + 2".
    /// </summary>
    public void Write(RtPolyNode node, StringBuilder sb)
    {
        var parenthesisClosed = false;

        if (node.Left != null)
        {
            Write(node.Left, sb);
        }

        if (node.Type == Num)
        {
            sb.Append(node.FormatNum);
        }
        else if (node.Type == Id)
        {
            // Names made by VAR and AVG are turned back into call syntax, with the VAR prefix and
            // the number suffix split on '_'.
            if (node.Variable.StartsWith("VAR"))
            {
                var splitted = node.Variable.Split("_");
                sb.Append($"VAR(\"{splitted[0][3..]}\", {node.FormatNum})");
            }
            else if (node.Variable.StartsWith("AVG#"))
            {
                sb.Append(node.Variable.Replace("AVG#", "AVG(") + ")");
            }
            else if (node.Field == VAR)
            {
                sb.Append($"VAR(\"{node.Variable}\", {node.FormatNum})");
            }
            else
            {
                sb.Append(node.Variable);
            }
        }
        else if (node.Type < RtPolynomInterfaceFields.Values.Length)
        {
            sb.Append(RtPolynomInterfaceFields.Values[node.Type]);
            // Parentheses already print "(" from Values, so only function names get an extra one;
            // both get the closing bracket.
            if (node.Type != Parentheses)
            {
                sb.Append('(');
            }

                parenthesisClosed = true;
        }
        else
        {
            sb.Append(' ');
            sb.Append(node.FormatType());
            sb.Append(' ');
        }

        if (node.Right != null)
        {
            Write(node.Right, sb);
        }

        if (parenthesisClosed)
        {
            sb.Append(')');
        }
    }
}
