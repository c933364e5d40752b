/*
 * JSON settings for the prediction stream: line width, time format, color scale with optional
 * reversal, and the list of lines. LineWidth is omitted when null, and TimeFormat is written as
 * its enum name, defaulting to Utc100NanoSeconds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using static Jallavia.Breeze.Runtime.Runtime;
using System.Collections.Generic;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Format
{
    public class StreamFormat
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? LineWidth { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public TimeFormat TimeFormat { get; set; } = TimeFormat.Utc100NanoSeconds;
        public string ColorScale { get; set; }
        public bool ReverseColors { get; set; }

        public List<Line.Line> Lines { get; set; }
    }
}
