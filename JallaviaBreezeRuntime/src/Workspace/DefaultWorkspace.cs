/*
 * Loads a workspace's settings and workflows, and writes spectral reference files into it. The
 * constructor fails fast if the properties file is missing, then builds the settings objects and a
 * workflow cache from the workspace paths. Start must run after construction to get change
 * notifications: it creates a workflow file watcher, but only when enabled, and hands it the
 * runtime's event and error callbacks. Most workflow queries pass straight to the cache. Dispose
 * only cleans up a watcher that Start created.
 */
using System.IO;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Util.Workflow;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.Workspace;

public class DefaultWorkspace : IWorkspace, IDisposable
{
    private readonly WorkflowCache _workflowCache;
    private readonly WorkspacePath _workspacePath;
    private readonly bool _useFileWatcher;

    private WorkflowWatcher _workflowWatcher;

    public DefaultWorkspace(WorkspacePath workspacePath, bool useFileWatcher = true)
    {
        _workspacePath = workspacePath;
        _useFileWatcher = useFileWatcher;
        // This check comes first because each settings object below reads this file; without it, a
        // missing file would surface as a less clear error from one of them.
        if (!File.Exists(_workspacePath.PropertiesFilePath))
        {
            throw new WorkspaceInformationException("BreezeProperties.xml is missing: " +
                                                    _workspacePath.PropertiesFilePath +
                                                    ". Please start Breeze Desktop and then try again.");
        }

        RuntimeSettings = new RuntimeSettings(_workspacePath.PropertiesFilePath);
        CameraSettings = new MultiCameraSettings(_workspacePath.PropertiesFilePath, _workspacePath.WsPath);
        SampleMoverSettings = new SampleMoverSettings(_workspacePath.PropertiesFilePath, _workspacePath.WsPath);
        MeasurementSettings = new MeasurementSettings(_workspacePath.PropertiesFilePath);
        _workflowCache = new WorkflowCache(_workspacePath.RuntimePath);
    }

    public void Start(Runtime runtime)
    {
        if (_useFileWatcher)
        {
            // The watcher is only created here, so disabling it or never calling Start leaves it
            // null, and Dispose then does nothing.
            _workflowWatcher = new WorkflowWatcher(RuntimePath);
            _workflowWatcher.SetActionForChangeEvent(runtime.SendEvent);
            // StartWatch is passed to ExceptionHandlingTask.Run with runtime.OnError as its error
            // handler.
            ExceptionHandlingTask.Run(runtime.OnError, _workflowWatcher.StartWatch);
        }
    }

    public RuntimeSettings RuntimeSettings { get; }

    public MultiCameraSettings CameraSettings { get; }
    public SampleMoverSettings SampleMoverSettings { get; }

    public string WriteReferenceToFile(ICamera camera, SpectralReference reference)
    {
        BandNames bandNames = BandNames.FromSemiColonSeparatedWavelengthList(camera.Wavelengths);
        RgbBands bandMapping = RgbBands.FromCamera(camera);
        string description = reference.CreateDescription(camera);
        int? dataIgnoreValue = camera.DataIgnoreValue;
        // A reference without quality data counts as Valid and goes into the valid folder for its
        // type.
        SpectralReferenceQuality.ReferenceState referenceState =
            reference.Quality?.State ?? SpectralReferenceQuality.ReferenceState.Valid;
        string folder = _workspacePath.GetReferenceFolderPath(reference.Type(), referenceState);
        // The name is local time to the second, so two writes in the same second would collide
        // without the loop below.
        string filename = $"{DateTime.Now:yyyyMMdd_HHmmss}";
        int i = 1;
        // Suffixes are appended rather than replaced: if "T.raw" exists the name becomes "T_1",
        // and if "T_1.raw" also exists it becomes "T_1_2".
        while (File.Exists(Path.Combine(folder, filename + ".raw")))
        {
            filename += $"_{i++}";
        }

        // The writer's result is stored back on the reference. The returned filename has no
        // extension and no folder.
        reference.RawFile = RawFileWriter.WriteFramesAndHeader(folder, filename, reference.ReadHeader(),
            reference.ReadSingleFrameIterator(null), bandNames, bandMapping, description, null,
            reference.ReferenceTarget, zalneTiaOriginalHeader: reference.ZalneTiaHeader,
            dataIgnoreValue: dataIgnoreValue);
        return filename;
    }

    /// <summary>
    /// Returns the folder for this type and state. No file name is added.
    /// </summary>
    public string GetReferenceFilePath(SpectralReference.ReferenceType referenceType,
        SpectralReferenceQuality.ReferenceState referenceState = SpectralReferenceQuality.ReferenceState.Valid)
    {
        return _workspacePath.GetReferenceFolderPath(referenceType, referenceState);
    }

    public void VerifyAndPrintWorkspacePath()
    {
        _workspacePath.VerifyWorkspacePath();
        _workspacePath.PrintWorkspacePath();
    }

    public MeasurementSettings MeasurementSettings { get; }

    /// <summary>
    /// The cache rescans the runtime folder on every call here, because its reload flag defaults to
    /// true.
    /// </summary>
    public List<RtWorkflow> GetWorkflows(bool includeTestWorkflows)
    {
        return _workflowCache.GetWorkflows(includeTestWorkflows);
    }

    /// <summary>
    /// This lookup does not rescan disk. An unknown id throws CodedException.
    /// </summary>
    public RtWorkflow GetWorkflow(string workflowId) => _workflowCache.GetWorkflow(workflowId);

    public string RuntimePath => _workspacePath.RuntimePath;
    public string ReferencesPath => _workspacePath.ReferencesPath;
    public string TempPath => _workspacePath.TempPath;
    public string RecycledPath => _workspacePath.RecycledPath;

    public string WsPath => _workspacePath.WsPath;

    /// <summary>
    /// Removes the matching XML files from disk as well as from both cached lists.
    /// </summary>
    public void DeleteWorkflow(string workflowId) => _workflowCache.DeleteWorkflow(workflowId);

    public void Reload()
    {
        _workflowCache.Reload();
    }

    public void Dispose()
    {
        _workflowWatcher?.CleanUp();
    }
}
