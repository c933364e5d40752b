namespace Jallavia.Breeze.Api.Util;

public static class BreezeRuntimeUtil
{
    public static string GetVersionStr() => typeof(BreezeRuntimeUtil).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
