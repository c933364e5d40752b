using System;
using System.Text.Json;

namespace Jallavia.Breeze.Api.Util.License;

public static class TokenHelper
{
    /// <summary>
    /// Names the registration to the licence server so that it can hand out a licence for it.
    /// </summary>
    public static string GetPassiveClaimToken(RtRegInfo regInfo)
    {
        return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new
        {
            regInfo.Id, regInfo.Lid, regInfo.SerialUac, regInfo.Timestamp
        }));
    }
}
