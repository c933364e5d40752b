namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// Folder placeholders a file parameter may hold, written as '$' and the lowercased name.
    /// </summary>
    public enum FileConstant
    {
        Workflow,
        Workspace,
        Play,
        Record
    }
}
