using Jallavia.Breeze.Runtime.Workspace;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public partial class RtWorkflow
    {
        /// <summary>
        /// The workspace the workflow file lies in (its file is in Data/Runtime). Needs XmlFile.
        /// </summary>
        public WorkspacePath WorkspacePath =>
            new(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(XmlFile!))!, "..", "..")));
    }
}
