using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public abstract partial class RtModelModuleHolder
    {
        /// <summary>
        /// The workflow settings the holder was built with, handed on to the holders made from it
        /// for single objects.
        /// </summary>
        public WorkflowInfo? Info { get; protected set; }
    }
}
