namespace Jallavia.Breeze.Api.Util;

public static class StringExtensions
{
    /// <summary>
    /// The text without the suffix when it ends with it, else the text as it is: "FastTreeRegression" less
    /// "Regression" is "FastTree".
    /// </summary>
    public static string TrimEnd(this string text, string suffix) =>
        text.EndsWith(suffix, StringComparison.Ordinal) ? text[..^suffix.Length] : text;
}
