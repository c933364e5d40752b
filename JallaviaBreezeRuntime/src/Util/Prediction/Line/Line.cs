using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Jallavia.Breeze.Api.Entry;
using System.Collections.Generic;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Line
{
    /// <summary>
    /// Stream format entry describing one prediction line; LineType is written by name.
    /// </summary>
    public class Line
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public int Index { get; set; }
        public string Analyse { get; set; }
        public string Method { get; set; }
        public string Id { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public BasePredictionLine.PredictionLineType LineType { get; set; }
        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Class> Classes { get; set; }
        /// <summary>
        /// Only applies to the "Sample" type of prediction line, if set to true, the sample will be visualised with
        /// predictions for all classes within a sample. If set to false, the predictions will only be shown within
        /// the object class line of a sample. Default behaviour ("false") will show only the object class line prediction within a sample.
        /// </summary>
        public bool ObjectOnly { get; set; }
        public override string ToString()
        {
            // May be null when Name is unset.
            return this.Name;
        }
    }
}
