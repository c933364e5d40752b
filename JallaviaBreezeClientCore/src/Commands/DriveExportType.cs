namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The operations client command objects are mapped to.
    /// </summary>
    public enum DriveExportType
    {
        InitializeCameraIndexSampleMover
    }
}
