namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The LoadWorkflow request line. FilePath wins over WorkflowId; a non-empty GroupFolder saves
    /// the measurements under MeasurementName.
    /// </summary>
    public class LoadWorkflowCommand
    {
        public string? WorkflowId { get; set; }
        public string? FilePath { get; set; }
        public int CameraId { get; set; }
        public string? MultiCameraMode { get; set; }
        public string? MeasurementName { get; set; }
        public string? GroupFolder { get; set; }

        /// <summary>
        /// Frame counts per camera as text, e.g. "100;200"; -1 captures without end.
        /// </summary>
        public string? FrameCounts { get; set; }

        public bool Crop { get; set; }

        /// <summary>
        /// Null keeps what the camera supports.
        /// </summary>
        public bool? UseReferences { get; set; }

        public string? ReferenceType { get; set; }
        public bool SaveData { get; set; }
        public bool ForceMeasurementEnd { get; set; }
    }
}
