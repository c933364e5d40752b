/*
 * Describes a workflow for JSON serialization: identity, creation details, field of view,
 * settings, mandatory fields, object and stream formats, analysis tree, visualization and
 * thumbnail. ToJson writes every public property except Analyses, and it leaves out ObjectFormat
 * when that is null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Jallavia.Breeze.Client.Core;
using Jallavia.Breeze.Runtime.Util.Prediction.Format;
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;
using static Jallavia.Breeze.Api.Entry.Workflow;

namespace Jallavia.Breeze.Runtime.Util.Prediction
{
    public class WorkflowSetup
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public string CreatedTime { get; set; }
        public string CreatedBy { get; set; }
        public float FieldOfView { get; set; }
        public bool IncludeChildObjects { get; set; }
        public Settings Settings { get; set; }
        /// <summary>
        /// Defaults to an empty list, so a setup built in code serializes Fields as [] instead of
        /// null unless it is set to null.
        /// </summary>
        public List<MandatoryField> Fields { get; set; } = [];
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ObjectFormat ObjectFormat { get; set; }
        public StreamFormat StreamFormat { get; set; }
        public GraphNode AnalyseTree { get; set; }

        public Visualization Visualization { get; set; }
        public string Thumbnail { get; set; }

        /// <summary>
        /// The analysis is only used for loading child "workflows" and is not sent to the client and not serialized.
        /// </summary>
        [JsonIgnore]
        public List<Analysis> Analyses { get; set; }
        public string ToJson(bool indented = false)
        {
            // Passing true gives indented, human-readable JSON; the default gives compact
            // single-line output.
            return JsonConvert.SerializeObject(this, indented ? Formatting.Indented : Formatting.None);
        }
    }
}
