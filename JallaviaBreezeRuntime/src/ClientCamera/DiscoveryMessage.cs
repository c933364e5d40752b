/*
 * Newtonsoft.Json models for a discovery message and its services, diagnostics and system
 * sections, with a parse helper and a ToJson extension that share one settings object.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Jallavia.Breeze.Runtime.ClientCamera;

public class DiscoveryMessage
{
    [JsonProperty("msgtype")] public string? Msgtype { get; set; }

    [JsonProperty("services")] public Services? Services { get; set; }

    [JsonProperty("diagnostics")] public Diagnostics? Diagnostics { get; set; }

    [JsonProperty("publisher")] public string? Publisher { get; set; }

    [JsonProperty("system")] public SystemClass? System { get; set; }

    [JsonProperty("id")] public long Id { get; set; }

    [JsonProperty("version")] public double Version { get; set; }

    public static DiscoveryMessage FromJson(string json)
    {
        return JsonConvert.DeserializeObject<DiscoveryMessage>(json, Converter.Settings);
    }
}

public class Diagnostics
{
    [JsonProperty("grabber")] public CameraStatus? Grabber { get; set; }

    /// <summary>
    /// The "camera" key fills a property named CameraStatus, the type shared by all three
    /// diagnostic entries.
    /// </summary>
    [JsonProperty("camera")] public CameraStatus? CameraStatus { get; set; }

    [JsonProperty("scanner")] public CameraStatus? Scanner { get; set; }
}

public class CameraStatus
{
    [JsonProperty("isalive")] public bool Isalive { get; set; }
}

public class Services
{
    /// <summary>
    /// The "ftp" entry is bound to a property named AddressInfo, while "rpc" uses the same type
    /// under its own name.
    /// </summary>
    [JsonProperty("ftp")] public AddressInfo? AddressInfo { get; set; }

    [JsonProperty("rpc")] public AddressInfo? Rpc { get; set; }

    [JsonProperty("multicast")] public Multicast? Multicast { get; set; }
}

public class AddressInfo
{
    [JsonProperty("port")] public int Port { get; set; }

    [JsonProperty("addresses")] public string[]? Addresses { get; set; }
}

public class Multicast
{
    [JsonProperty("address")] public string? Address { get; set; }

    [JsonProperty("port")] public int Port { get; set; }
}

public class SystemClass
{
    [JsonProperty("name")] public string? Name { get; set; }

    [JsonProperty("type")] public string? Type { get; set; }
}

public static class Serialize
{
    public static string ToJson(this DiscoveryMessage self)
    {
        return JsonConvert.SerializeObject(self, Converter.Settings);
    }
}

internal static class Converter
{
    /// <summary>
    /// Metadata properties such as $type or $id are read as ordinary properties, and date-like
    /// strings stay strings during parsing. The ISO converter reads DateTime values without an
    /// offset as UTC.
    /// </summary>
    public static readonly JsonSerializerSettings Settings = new()
    {
        MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        Converters =
        {
            new IsoDateTimeConverter
            {
                DateTimeStyles = DateTimeStyles.AssumeUniversal
            }
        }
    };
}
