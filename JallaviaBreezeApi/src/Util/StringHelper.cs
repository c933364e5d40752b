namespace Jallavia.Breeze.Api.Util;

public static class StringHelper
{
    public static bool EqualsIgnoreCase(this string? text, in string? other) =>
        string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

    public static string RemoveSpace(in string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));

    /// <summary>
    /// Expression variables are upper case without spaces, the form the polynom lexer reads.
    /// </summary>
    public static string VariableName(string name) => RemoveSpace(name).ToUpperInvariant();

    public static string[] Split(string text, string separator, bool trim) =>
        text.Split(separator, trim ? StringSplitOptions.TrimEntries : StringSplitOptions.None);

    /// <summary>
    /// Cut to the size, or padded with '\0' up to it.
    /// </summary>
    public static char[] ConvertStringToFixedSizeCharArray(string text, int size)
    {
        var chars = new char[size];
        text.CopyTo(0, chars, 0, Math.Min(text.Length, size));
        return chars;
    }
}
