/*
 * JSON shape for object output, holding an id, a name and descriptors. Descriptors is left out of
 * the JSON when it is null.
 */
using Newtonsoft.Json;
using static Jallavia.Breeze.Api.Entry.Workflow;
using System.Collections.Generic;

namespace Jallavia.Breeze.Runtime.Util.Prediction.Format
{
    public class ObjectFormat
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ObjectDescriptor> Descriptors { get; set; }
    }
}
