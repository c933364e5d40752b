/*
 * Splits an expression string into tokens for the polynom parser. Each read of TokenId skips
 * whitespace, consumes one token from the current position and returns its type code, leaving the
 * token text in CurToken. Matching runs on an upper-cased copy, so keywords and names are
 * case-insensitive and come out upper-case, while comment and quoted-string contents are read from
 * the original-case copy. Setting Polynom resets the position to the start.
 */
using System.Text;
using static Jallavia.Breeze.Api.Util.Polynom.RtPolynomInterfaceFields;

namespace Jallavia.Breeze.Api.Util.Polynom;

public class RtLexikator : IRtPolynomInterface
{
    private string _polynom;
    private string _polynomOrigCase;
    private int _pos;

    /// <summary>
    /// Text of the last token; EvaluateToken may replace the builder with a literal such as "1" for
    /// TRUE.
    /// </summary>
    protected internal StringBuilder CurToken = new StringBuilder();
    private int _size;

    public float Double => RtDataFormat.ToNumberFloat(Token);

    public string Variable => CurToken.ToString();

    public string Polynom
    {
        get => _polynom;
        set
        {
            _polynom = value.ToUpper();
            _polynomOrigCase = value;
            _pos = 0;
            _size = value.Length;
        }
    }

    /// <summary>
    /// Index of the last character consumed, one behind the read position.
    /// </summary>
    public virtual int Pos => _pos - 1;

    public string Token => CurToken.ToString();

    public int TokenId
    {
        get
        {
            // Clears the previous token, so a read past the end returns Done with empty text.
            CurToken.Length = 0;
            var dot = false;
            // Strip out whitespace
            char curChar;
            for (;; _pos++)
            {
                if (_pos >= _size)
                {
                    return Done;
                }

                curChar = _polynom[_pos];
                if (curChar != '\n' && curChar != '\r' && curChar != ' ' && curChar != '\t')
                {
                    break;
                }
            }

            // Comments
            if (curChar == '/' && TryChar(1) == '*')
            {
                // Block comments nest: count tracks the open markers, inner markers are copied
                // into the token, and only the marker that brings count to 0 ends the comment; an
                // unterminated comment consumes the rest of the input.
                var count = 1;
                _pos++;
                for (curChar = NextCharOrigCase(); _pos <= _size; curChar = NextCharOrigCase())
                {
                    if (curChar == '/' && TryChar(1) == '*')
                    {
                        _pos++;
                        count++;
                        CurToken.Append("/*");
                    }
                    else if (curChar == '*' && TryChar(1) == '/')
                    {
                        if (--count == 0)
                        {
                            break;
                        }

                        _pos++;
                        CurToken.Append("*/");
                    }
                    else
                    {
                        CurToken.Append(curChar);
                    }
                }

                _pos += 2;
                return Comment;
            }

            // Strings
            if (curChar == '"' || curChar == '\'')
            {
                // Either quote character opens a string that only the same character closes, so
                // "it's" keeps its apostrophe; the content keeps its original case.
                var quote = curChar;
                for (curChar = NextCharOrigCase(); _pos <= _size && curChar != quote; curChar = NextCharOrigCase())
                {
                    CurToken.Append(curChar);
                }

                if (curChar != quote)
                {
                    // Saknas en citattecken... Syntaxerror
                    return SynError;
                }

                _pos++;
                return RtPolynomInterfaceFields.String;
            }

            // Digits with at most one separator, where ',' and '.' both count, e.g. "3,5" or
            // "3.5"; a second separator gives SynError and a trailing one, as in "3.", gives
            // Error.
            if (char.IsDigit(curChar))
            {
                for (; _pos < _size && (char.IsDigit(curChar) || IsDot(curChar)); curChar = NextChar())
                {
                    if (IsDot(curChar))
                    {
                        if (dot)
                        {
                            return SynError;
                        }

                        dot = true;
                    }

                    CurToken.Append(curChar);
                }

                return IsDot(_polynom[_pos - 1]) ? Error : Num;
            }

            // Show functions
            if (char.IsLetter(curChar) || curChar == '$' || curChar == '_')
            {
                // Names run over letters, digits, $, _, '.' and ':', so "A.B:C" is one token; the
                // '\0' returned at the end stops the loop.
                for (; _pos <= _size && (char.IsLetter(curChar) || char.IsDigit(curChar) || curChar == '$' || curChar == '_' || curChar == '.' || curChar == ':'); curChar = NextChar()) CurToken.Append(curChar);

                return EvaluateToken();
            }

            // Any other character is a one-character token whose type code is the character
            // itself, e.g. '+' returns 43.
            CurToken.Length = 1;
            CurToken[0] = curChar;
            _pos++;

            return curChar;
        }
    }

    /// <summary>
    /// Maps the upper-cased name to a type code. Keywords are tested first, so SIN never becomes a
    /// variable; after them a name containing ':' is a range and any other non-empty name an Id.
    /// TRUE, FALSE and PI become Num tokens whose text is the literal value.
    /// </summary>
    protected internal int EvaluateToken()
    {
        var token = CurToken.ToString();
        if (token.Equals("TRUE"))
        {
            CurToken = new StringBuilder("1");
            return Num;
        }

        if (token.Equals("FALSE"))
        {
            CurToken = new StringBuilder("0");
            return Num;
        }

        if (token.Equals("PI"))
        {
            CurToken = new StringBuilder(MPi);
            return Num;
        }

        if (token.Equals("SIN"))
        {
            return Sin;
        }

        if (token.Equals("COS"))
        {
            return Cos;
        }

        if (token.Equals("LOG"))
        {
            return Log;
        }

        if (token.Equals("LOG10"))
        {
            return Log10;
        }

        if (token.Equals("SQRT"))
        {
            return Sqrt;
        }

        if (token.Equals("EXP"))
        {
            return Exp;
        }

        if (token.Equals("INT") || token.Equals("INTEGER"))
        {
            return INTEGER;
        }

        if (token.Equals("ROUND"))
        {
            return ROUND;
        }

        if (token.Equals("AVG"))
        {
            return AVG;
        }

        if (token.Equals("VAR"))
        {
            return VAR;
        }

        // OR and AND return the same codes as the '|' and '&' characters, so the parser treats
        // both spellings alike.
        if (token.Equals("OR"))
        {
            return '|';
        }

        if (token.Equals("AND"))
        {
            return '&';
        }

        if (token.Equals("INF"))
        {
            return Inf;
        }

        if (IsRange(token))
        {
            return RANGE;
        }

        if (IsVariable(token))
        {
            return Id;
        }

        return Error;
    }

    private static bool IsRange(string token)
    {
        return token.Contains(':');
    }

    private static bool IsVariable(string token)
    {
        return token.Length >= 1;
    }

    private static bool IsDot(char c)
    {
        return c is ',' or '.';
    }

    /// <summary>
    /// Looks ahead relative to the read position without moving it, giving '\0' past the end.
    /// </summary>
    protected internal virtual char TryChar(int index)
    {
        var i = _pos + index;
        return i < _size ? _polynom[i] : '\0';
    }

    /// <summary>
    /// Advances first, then reads the upper-cased copy; past the end it gives '\0', which no token
    /// loop accepts.
    /// </summary>
    private char NextChar()
    {
        return ++_pos < _size ? _polynom[_pos] : '\0';
    }

    private char NextCharOrigCase()
    {
        return ++_pos < _size ? _polynomOrigCase[_pos] : '\0';
    }
}
