using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.RealTime.Strategy;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public partial class RtWorkflow
    {
        /// <summary>
        /// The group of a measurement is the folder its folder lies in.
        /// </summary>
        public Group GetGroup(Measurement measurement) => new(Path.GetDirectoryName(Path.GetFullPath(measurement.Folder))!);

        /// <summary>
        /// A continuous run cut into objects (crop, with a segmentation to find them) ends a
        /// measurement per object; otherwise it runs until stopped.
        /// </summary>
        public IMeasurementStrategy GetMeasurementStrategy(WorkflowInfo workflowInfo, bool crop) =>
            crop && HasSegmentation ? new ByObjectParallelIdentificationMeasurementStrategy() : new ByLengthMeasurementStrategy(-1);
    }
}
