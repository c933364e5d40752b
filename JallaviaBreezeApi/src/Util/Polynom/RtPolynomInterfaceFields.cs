/*
 * Shared type codes for tokens and tree nodes. Small numbers name token kinds and functions, while
 * operators use their own character codes, so both kinds share one int space. Values gives printed
 * names indexed by code, with an empty entry at 9, which no constant uses. MPi is text because the
 * lexer stores it as token text, which is later read back as a number.
 */
namespace Jallavia.Breeze.Api.Util.Polynom;

public static class RtPolynomInterfaceFields
{
    public const string MPi = "3.14159265358979323846";
    public const string True = "1";
    public const string False = "0";

    public const sbyte Done = 0;
    public const sbyte SynError = 1;
    public const sbyte Error = 2;
    public const sbyte Num = 3;
    public const sbyte Sin = 4;
    public const sbyte Cos = 5;
    public const sbyte Id = 6;
    public const sbyte Parentheses = 7;
    public const sbyte UMinus = 8;
    public const sbyte Log = 10;
    public const sbyte Inf = 11;
    public const sbyte Sqrt = 12;
    public const sbyte Exp = 13;
    public const sbyte INTEGER = 14;
    public const sbyte ROUND = 15;
    public const sbyte AVG = 16;
    public const sbyte VAR = 17;
    public const sbyte Log10 = 18;
    public const sbyte RANGE = 19;

    public const int Comment = 1001;
    public const int String = 1002;
    public const int Variable = 2002;

    public static readonly string[] Values =
    [
        "",
        "synerror",
        "error",
        "num",
        "sin",
        "cos",
        "id",
        "(",
        "-",
        "",
        "log",
        "inf",
        "sqrt",
        "exp",
        "integer",
        "round",
        "avg",
        "var",
        "log10"
    ];
}
