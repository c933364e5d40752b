namespace Jallavia.Breeze.Api.Util;

public static class UniqueUid
{
    /// <summary>
    /// A new id on every read: 32 hex digits without dashes.
    /// </summary>
    public static string UniqueId => Guid.NewGuid().ToString("N");
}
