/*
 * Holds a JSON-RPC 2.0 request and converts it to and from JSON text; the property orders fix the
 * field sequence as jsonrpc, method, params.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

public class CameraMethod {
    [JsonProperty("jsonrpc", Order = 1)] public string Jsonrpc = "2.0";

    [JsonProperty("method", Order = 2)] public string Method { get; set; }

    [JsonProperty("params", Order = 3)] public List<object> Params = new();

    /// <summary>
    /// Appends ", " after every parameter, so the text ends with a separator whenever Params is
    /// non-empty.
    /// </summary>
    public override string ToString() {
        StringBuilder buffer = new();
        buffer.Append(Method);
        buffer.Append(": ");
        foreach (object param in Params) {
            buffer.Append(param);
            buffer.Append(", ");
        }

        return buffer.ToString();
    }

    public static CameraMethod FromJson(string json) {
        return JsonConvert.DeserializeObject<CameraMethod>(json, Converter.Settings)!;
    }
}
