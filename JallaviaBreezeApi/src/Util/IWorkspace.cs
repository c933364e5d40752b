using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// The workspace a runtime works in: its settings, folders, workflows and references.
/// </summary>
public interface IWorkspace : IDisposable
{
    RuntimeSettings RuntimeSettings { get; }
    MeasurementSettings MeasurementSettings { get; }
    MultiCameraSettings CameraSettings { get; }
    SampleMoverSettings SampleMoverSettings { get; }
    string WsPath { get; }
    string RuntimePath { get; }
    string TempPath { get; }

    List<RtWorkflow> GetWorkflows(bool includeTestWorkflows);
    RtWorkflow? GetWorkflow(string workflowId);
    void DeleteWorkflow(string workflowId);

    /// <summary>
    /// Reads the workflows again.
    /// </summary>
    void Reload();

    /// <summary>
    /// Throws when the workspace has no properties file.
    /// </summary>
    void VerifyAndPrintWorkspacePath();

    /// <summary>
    /// Writes the reference into the workspace and returns the file name it got.
    /// </summary>
    string WriteReferenceToFile(ICamera camera, SpectralReference reference);

    /// <summary>
    /// The folder for references of that type and state.
    /// </summary>
    string GetReferenceFilePath(SpectralReference.ReferenceType referenceType, SpectralReferenceQuality.ReferenceState referenceState);
}
