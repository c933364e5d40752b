using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public partial class RtWorkflow
    {
        /// <summary>
        /// How found objects are sent as events; the defaults include the child objects.
        /// </summary>
        public PredictionObject.PredictionObjectEventSettings PredObjectEventSettings { get; set; } = new();
    }
}
