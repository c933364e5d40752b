/*
 * Json.NET settings for camera messages: $-prefixed keys are read as ordinary properties, and
 * date-like strings stay strings rather than becoming DateTime.
 */
namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class Converter
{
    public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        Converters =
        {
            new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
        }
    };
}
