using Jallavia.Breeze.Api.Entry.Measurements;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public partial class RtWorkflow
    {
        /// <summary>
        /// The group of a measurement is the folder its folder lies in.
        /// </summary>
        public Group GetGroup(Measurement measurement) => new(Path.GetDirectoryName(Path.GetFullPath(measurement.Folder))!);
    }
}
