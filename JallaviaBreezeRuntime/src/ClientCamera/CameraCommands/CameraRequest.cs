// To parse this JSON data, add NuGet 'Newtonsoft.Json' then do:
//
//    using Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;
//
//    var cameraRequest = CameraRequest.FromJson(jsonString);

namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;   

public class CameraRequest
{
    /// <summary>
    /// The Order values make the keys serialize as jsonrpc, method, params, id, whatever order the
    /// members are declared in.
    /// </summary>
    [JsonProperty("jsonrpc", Order = 1)]
    public string Jsonrpc = "2.0";

    [JsonProperty("method", Order = 2)]
    public string Method { get; set; }

    /// <summary>
    /// Each entry is a string, so a JSON fragment added here is written as an escaped string value,
    /// not as a nested object.
    /// </summary>
    [JsonProperty("params", Order = 3)]
    public List<string> Params = new List<string>();

    [JsonProperty("id", Order = 4)]
    public int Id { get; set; }

    /// <summary>
    /// This resolves to the Converter in this namespace, so dates and $-prefixed keys follow those
    /// settings.
    /// </summary>
    public static CameraRequest FromJson(string json) => JsonConvert.DeserializeObject<CameraRequest>(json, Converter.Settings);
}

public static class Serialize2
{
    public static string ToJson(this CameraRequest self) => JsonConvert.SerializeObject(self, Converter.Settings);
}


public class CameraSetCurrent : CameraRequest
{
    public CameraSetCurrent(string feature, string value)
    {
        Method = "cortex.setCurrent";
        Params.Add(feature);
        // The value is inserted verbatim, so "5" gives {"args":[[10, 5]]}; text values must arrive
        // already quoted to stay valid JSON.
        Params.Add("{\"args\":[[10, " + value + "]]}");
    }
}
public class CameraSetCurrentIndex : CameraRequest
{
    public CameraSetCurrentIndex(string feature, string value)
    {
        // Same parameter layout as CameraSetCurrent; only the method name differs.
        Method = "cortex.setCurrentIndex";
        Params.Add(feature);
        Params.Add("{\"args\":[[10, " + value + "]]}");
    }
}
