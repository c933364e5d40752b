/*
 * Merges several recorded measurements into one by running a workflow on a private Runtime that is
 * fed by one simulator camera per measurement. Perform reads each raw header and derives a shared
 * frame count and per-camera frame rates from the multi-camera mode. It then initializes the
 * simulators, takes dark and white references when needed, loads the workflow with saving enabled
 * and starts prediction. One ManualResetEvent is shared by the runtime error callback and the
 * measurement writer callback, so the wait ends on an error, a written measurement, cancellation
 * or timeout. SimpleWorkspace supplies fresh settings and empty paths, reading only TempPath from
 * the caller's workspace.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection.Metadata.Ecma335;
using NLog.Targets;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Api.MultiCamera.MultiCamera;
using EventServerOptions = Jallavia.Breeze.Runtime.RemoteAccess.EventServerOptions;

namespace Jallavia.Breeze.Runtime.SimulatedCamera;

public class MergeHandler
{
    public static string Perform(IBreezeProgress progress, IWorkspace workspace,
        RtWorkflow workflow, List<Measurement> measurements, string type,
        string outputFile)
    {
        // The settings are changed through Borrow before HandOver passes the workspace to the
        // Runtime constructor, so the runtime is built with all three ports set to 0.
        using var ws = new OwnedDisposable<IWorkspace>(() =>
            new SimpleWorkspace(workspace));
        ws.Borrow().RuntimeSettings.EventPort = 0;
        ws.Borrow().RuntimeSettings.CommandPort = 0;
        ws.Borrow().RuntimeSettings.StreamPort = 0;
        using var runtime = new Runtime(ws.HandOver(),
            new EventServerOptions(false), CameraTypes.ProductionCameraTypes,
            null, null, 0, Program.SourceProductEnum.Breeze);
        var mre = new ManualResetEvent(false);
        Exception? exception = null;
        runtime.OnError = error =>
        {
            exception = error;
            mre.Set();
        };
        // Throws NotImplementedException for any type other than the exact, case-sensitive strings
        // ScaleUp, ScaleDown or Parallel, before any camera is created.
        var mode = GetCameraMode(type);
        var headers = new List<RawHeader>();
        measurements.ForEach(m => headers.Add(m.RawFile.ReadHeader()));
        int frameCount = GetFrameCount(mode, headers);
        List<float> frameRates = GetFrameRates(mode, headers);
        progress.InfoText = "Merging";
        var simulatorCameras = new List<SimulatorCamera>();
        // CameraId is the list index, so camera j is paired with frameRates[j], which
        // GetFrameRates builds in the same header order.
        for (int j = 0; j < measurements.Count; j++)
        {
            var measurement = measurements[j];
            var simulatorCamera = (SimulatorCamera)runtime.InitializeCamera(
                new CommandArgs(new InitializeSimulatorCameraCommand("SimulatorCamera")
                {
                    RawDataFilePath = measurement.RawFile.File,
                    CameraId = j,
                    CameraMode = mode.ToString(),
                    CameraType = measurement.Name
                }.ToJson())
            );
            simulatorCamera.FrameRate = frameRates[j];
            // Without a white reference file the simulator's ReflectanceTarget is not set here.
            if (measurement.WhiteReference != null)
            {
                simulatorCamera.ReflectanceTarget =
                    measurement.WhiteReference.ReadHeader().ReferenceTarget;
            }
            
            simulatorCameras.Add(simulatorCamera);
        }

        // Only the first simulator's HasReference decides; when it is true, dark references are
        // taken for every loaded camera before white ones.
        if (simulatorCameras[0].HasReference)
        {
            TakeDark(runtime);
            TakeWhite(runtime);
        }

        // Applied to every simulator after the reference step and before the workflow is loaded
        // and prediction starts.
        simulatorCameras.ForEach(c => c.FrameNumber = 1);

        // The frame count travels as a string and is parsed back with FrameCount.Parse when
        // prediction starts; the output path is split into its folder and final name.
        var load = new WorkflowInfo.LoadWorkflowCommandWithSource()
        {
            FilePath = workflow.XmlFile,
            GroupFolder = Path.GetDirectoryName(outputFile)!,
            MeasurementName = Path.GetFileName(outputFile),
            SaveData = true,
            FrameCounts = frameCount + "",
            Source = "Breeze",
        };
        var workflowInfo =
            runtime.LoadWorkflow(load, BreezeProgressImpl.CreateEmpty()).Item2;
        var camera = runtime.WorkflowInfo.Camera;
        Measurement? outmeasurement = null;
        // Writing the output measurement stores it and signals the same event as the error
        // callback; this is the normal way the wait below ends.
        runtime.WorkflowHandler.Sessions[0].MeasurementWriter.Callback = om =>
        {
            outmeasurement = om;
            mre.Set();
        };
        progress.SetMaximumAndReset(frameCount);
        runtime.StartPredict((_, _) =>
        {
            progress.IncStep();
        }, _ => { }, workflowInfo.Camera,
            FrameCount.Parse(load.FrameCounts), false);
        // The timeout in seconds is 500 plus five times the expected recording time, so 1000
        // frames at 100 frames per second give 10 and a 550 second limit.
        var waitTime = frameCount / camera.FrameRate;
        int waitHandle = WaitHandle.WaitAny(new[] { mre, progress.Token.WaitHandle },
            TimeSpan.FromSeconds(500 + waitTime * 5));
        // A stored error takes precedence over every wait result and is thrown before StopPredict
        // runs and before the simulators are disposed.
        if (exception != null)
        {
            throw exception;
        }

        // On success, timeout or cancellation, prediction is stopped and every simulator is
        // disposed before the outcome is reported.
        runtime.StopPredict();
        simulatorCameras.ForEach(c => c.Dispose());
        // Cancellation through the progress token is not a timeout and is reported as a
        // cancellation.
        if (waitHandle == WaitHandle.WaitTimeout)
        {
            throw new TimeoutException("Failed to merge expected measurements");
        }

        if (waitHandle == 1)
        {
            throw new OperationCanceledException(progress.Token);
        }

        // Reached only when the shared event was signalled without an error, which means the
        // writer callback has set outmeasurement.
        return outmeasurement!.Folder;
    }

    private static MultiCameraMode GetCameraMode(string type)
    {
        if (type.Equals("ScaleUp"))
        {
            return MultiCameraMode.ScaleUp;
        }
        else if (type.Equals("ScaleDown"))
        {
            return MultiCameraMode.ScaleDown;
        }
        else if (type.Equals("Parallel"))
        {
            return MultiCameraMode.Parallel;
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// ScaleUp uses the longest recording, ScaleDown the shortest, Sequential the sum, and any
    /// other mode, Parallel included, the first header's count; for counts 100, 250 and 200 that
    /// gives 250, 100, 550 or 100. A header without a FrameCount throws, and so does an empty list,
    /// except for Sequential, where the sum is 0.
    /// </summary>
    public static int GetFrameCount(MultiCameraMode mode, List<RawHeader> headers)
    {
        switch (mode)
        {
            case MultiCameraMode.ScaleUp:
                return headers.Max(h => h.FrameCount!.Value);
            case MultiCameraMode.ScaleDown:
                return headers.Min(h => h.FrameCount!.Value);
            case MultiCameraMode.Sequential:
                return headers.Sum(h => h.FrameCount!.Value);
            default:
                return headers[0].FrameCount!.Value;
        }
    }

    /// <summary>
    /// Every camera gets 1000 unless the mode is ScaleUp or ScaleDown and its line width is below
    /// the widest header's; then it gets the width ratio, capped at its own frame count, times
    /// 1000. With widths 1024 and 256 and 2000 frames each, the narrow camera gets min(4, 2000) x
    /// 1000 = 4000; with only 3 frames it would get 3000.
    /// </summary>
    public static List<float> GetFrameRates(MultiCameraMode mode,
        List<RawHeader> headers)
    {
        var output = new List<float>();
        // Kept as float so that length / w below is a floating-point ratio rather than an integer
        // division.
        float length = headers.Max(h => h.LineWidth!.Value);
        foreach (var header in headers)
        {
            int w = header.LineWidth!.Value;
            int fs = header.FrameCount!.Value;
            float v = 1000;
            if (mode.Equals(MultiCameraMode.ScaleDown) ||
                mode.Equals(MultiCameraMode.ScaleUp))
            {
                if (w < length)
                {
                    v = Math.Min(length / w, fs) * 1000;
                }
            }

            output.Add(v);
        }

        return output;
    }
    
    
    /// <summary>
    /// Requests a dark reference with the Memory action for each camera the loader returns, by
    /// camera id; TakeWhite does the same for white references.
    /// </summary>
    public static void TakeDark(Runtime runtime)
    {
        runtime.CameraLoader.GetCameras().ForEach(c =>
            runtime.TakeDarkReference(new TakeDarkReferenceCommand
            {
                Action = "Memory",
                CameraId = c.CameraId,
            }));
    }

    public static void TakeWhite(Runtime runtime)
    {
        runtime.CameraLoader.GetCameras().ForEach(c =>
            runtime.TakeWhiteReference(new TakeWhiteReferenceCommand
            {
                Action = "Memory",
                CameraId = c.CameraId,
            }));
    }
    
    /// <summary>
    /// Workspace for the merge runtime. Its settings objects are created new rather than taken from
    /// the wrapped workspace, and white-reference intensity is switched off. Reference and
    /// workspace paths are empty strings, and only TempPath reads the wrapped workspace, giving
    /// null when that workspace is null.
    /// </summary>
    public class SimpleWorkspace: IWorkspace
    {
        public RuntimeSettings RuntimeSettings { get; } = new ();
        public MeasurementSettings MeasurementSettings { get; } = new (false);
        public MultiCameraSettings CameraSettings { get; } = new();
        public SampleMoverSettings SampleMoverSettings { get; } = new();
        private readonly IWorkspace _workspace;

        public SimpleWorkspace(IWorkspace workspace)
        {
            _workspace = workspace;
            MeasurementSettings.UseWhiteRefIntensity = false;
        }

        /// <summary>
        /// Returns an empty string and writes no file.
        /// </summary>
        public string WriteReferenceToFile(ICamera camera, SpectralReference reference)
        {
            return "";
        }

        public void VerifyAndPrintWorkspacePath()
        {
        }

        public string GetReferenceFilePath(SpectralReference.ReferenceType referenceType, SpectralReferenceQuality.ReferenceState referenceState)
        {
            return "";
        }

        public RtWorkflow? GetWorkflow(string workflowId)
        {
            return null;
        }

        public List<RtWorkflow> GetWorkflows(bool includeTestWorkflows = false)
        {
            return null;
        }

        public string RuntimePath => "";
        public string ReferencesPath => "";
        public string WsPath => "";
        public string TempPath => _workspace?.TempPath;
        public string RecycledPath => "";
        public void DeleteWorkflow(string workflowId)
        {
        }

        public void Reload()
        {
        }

        public void Dispose()
        {
        }
    }
}
