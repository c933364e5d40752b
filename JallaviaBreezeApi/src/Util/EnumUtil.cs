namespace Jallavia.Breeze.Api.Util;

public static class EnumUtil
{
    /// <summary>
    /// Case-insensitive; null, empty, unknown names and numbers that are not a defined value give
    /// the fallback.
    /// </summary>
    public static T ToEnum<T>(this string? value, T fallback) where T : struct, Enum =>
        Enum.TryParse(value, true, out T result) && Enum.IsDefined(result) ? result : fallback;

    /// <summary>
    /// Case-insensitive; throws ArgumentException for a name the enum does not have.
    /// </summary>
    public static T ToEnum<T>(this string value) where T : struct, Enum => Enum.Parse<T>(value, true);
}
