/*
 * Hosts a hyperspectral camera runtime. It wires together TCP command, event and stream servers,
 * camera and motor loaders, a reference handler and a workflow handler. It exposes their
 * operations as one facade for the command server it creates with itself. The runtime state lives
 * in ReferenceHandler.State and moves through Initializing, Capturing, Predicting, Stopping and
 * Idle. Prediction start and stop go through a single lock so that concurrent commands can't both
 * start or both stop. Start must follow construction before servers accept clients, and Dispose
 * shuts everything down in a fixed order before it cancels the optional token source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.License;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Client.Core;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.Devices.Motors.MotorLoading;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util.Capture;
using Jallavia.Breeze.Runtime.Util.Prediction;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Breeze.Runtime.Workflows;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.ZalneTia;
using Jallavia.Hardware.PhotonFocus;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Hardware.Jallavia;
using Jallavia.Hardware.Dorvolor;
using Jallavia.BreezeDevice.Util;
using PredictionObject = Jallavia.Breeze.Api.Entry.Samples.PredictionObject;

namespace Jallavia.Breeze.Runtime {
    public class Runtime : IRuntime, IDisposable {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private bool _isDisposed;
        /// <summary>
        /// Created eagerly and disposed in Dispose. Initialized motors from it are passed to
        /// workflows and capture writers as the sample mover.
        /// </summary>
        private readonly MotorLoader _motorLoader = new MotorLoader();

        private readonly CameraLoader _cameraLoader;
        private readonly CommandTcpServer _commandTcpServer;
        private readonly EventTcpServer _eventTcpServer;
        /// <summary>
        /// Null unless EventServerOptions.UseEventServer was true at construction, so every use
        /// goes through ?. calls.
        /// </summary>
        private readonly EventTcpClient? _eventTcpClient;
        /// <summary>
        /// Optional; cancelled as the very last step of Dispose, after every other resource has
        /// been released.
        /// </summary>
        private readonly CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Guards the check-then-set of the runtime state in InitPredict,
        /// SetStateToIdleAndStopPredictIfPredicting and StopPredict. Other state writes, such as
        /// those in StartCapture and InitializeCamera, don't take it.
        /// </summary>
        private readonly Lock _stateLock = new Lock();
        /// <summary>
        /// Shared reader handed to the ReferenceHandler; StartCapture creates its own CameraReader
        /// per capture instead of using this one.
        /// </summary>
        public readonly CameraReader CameraReader = new();
        /// <summary>
        /// Owns the workspace moved in through the constructor; Workspace borrows it on each access
        /// and Dispose releases it.
        /// </summary>
        private readonly OwnedDisposable<IWorkspace> _workspace;
        /// <summary>
        /// Every capture task StartCapture launches is kept here so Dispose can wait for all of
        /// them before cancelling the token.
        /// </summary>
        private readonly List<Task> _startedCaptureTasks = new List<Task>();

        /// <summary>
        /// LoadWorkflow switches this to DefaultMeasurements when the command names a measurement,
        /// otherwise back to NoMeasurement.
        /// </summary>
        public RecordMode RecordMode { get; set; } = RecordMode.NoMeasurement;
        public CapturePixelLine? CapturePixelLine { get; set; }
        public BreezeLicense License { get; set; } = new BreezeLicense();
        /// <summary>
        /// Set once StartCapture has waited past the camera's ignored frames, so callers can block
        /// until real lines arrive.
        /// </summary>
        public ManualResetEventSlim CaptureStartedEvent { get; } = new ManualResetEventSlim();
        public bool UseEventServer { get; }

        public Runtime(
            IMovedDisposable<IWorkspace> workspace,
            EventServerOptions eventServerOptions,
            IEnumerable<Type> cameraTypes,
            BreezeLicense? license = null,
            Func<ReferenceType, bool>? referenceOutdatedEventHandler = null, int pingIntervalInSec = 0,
            Program.SourceProductEnum sourceProduct = Program.SourceProductEnum.Unknown, CancellationTokenSource? cancellationTokenSource = null
        ) {
            // Taken first because most of the constructor reads RuntimeSettings and
            // MeasurementSettings through the Workspace property.
            _workspace = new OwnedDisposable<IWorkspace>(workspace);
            // OnError must be set before anything below receives it; the uncaught-exception hook
            // gets the delegate value as it is at this point.
            OnError = DefaultOnError;
            SourceProduct = sourceProduct;
            _cancellationTokenSource = cancellationTokenSource;
            UncaughtExceptionCentral.RegisterDomainUncaughtExceptionHandler(OnError);

            Workspace.VerifyAndPrintWorkspacePath();

            // The event server is always created; the event client below only when the options ask
            // for it.
            _eventTcpServer = new EventTcpServer(Workspace.RuntimeSettings.EventPort, pingIntervalInSec);

            UseEventServer = eventServerOptions.UseEventServer;
            if (UseEventServer) {
                _eventTcpClient = new EventTcpClient(OnError, eventServerOptions);
            }

            // The command server receives this runtime, so commands it handles call back into the
            // methods of this class.
            _commandTcpServer = new CommandTcpServer(this, Workspace.RuntimeSettings.CommandPort);
            _cameraLoader = new CameraLoader(this, Workspace.RuntimeSettings.StreamPort, cameraTypes);

            // The license must be in place before ReferenceHandler is built, since the handler is
            // given the License value at construction.
            if (license != null) {
                License = license;
            }

            // Without a caller-supplied handler, outdated-reference notifications go to
            // ReferenceOutdatedEventHandler below.
            ReferenceHandler = new ReferenceHandler(
                License,
                Workspace.MeasurementSettings,
                OnError,
                referenceOutdatedEventHandler ?? ReferenceOutdatedEventHandler,
                CameraReader,
                Workspace
            );

            WorkflowHandler = new WorkflowHandler(this);
        }

        /// <summary>
        /// Reports whether GPU acceleration is usable as a status string. With the camera ini file
        /// present, a non-empty TensorRT value or a DirectML provider gives AVAILABLE. Without it,
        /// exactly two cublas* files beside the ini path give AVAILABLE; otherwise Linux gets a
        /// CUDA install hint and other systems depend on DirectML. Example: no ini, one cublas
        /// file, Windows with DirectML gives AVAILABLE; the same on Linux gives the CUDA hint.
        /// </summary>
        public static string GetHardwareSettings() {
            bool isDirectML = OnnxUtils.GetExecutionProvider(true).Contains("DirectML");

            var iniFile = new IniFile(Camera.IniFilePath);
            if (iniFile.Exists) {
                string tensorRtVersion = iniFile.ReadValue("Hardware", "TensorRT").Trim();
                Logger.Debug("Detected TensorRT version: " + (tensorRtVersion.Length == 0 ? "NO VERSION INSTALLED" : tensorRtVersion));

                if (tensorRtVersion.Length <= 0 && isDirectML != true) {
                    return "Please enable GPU acceleration via the installer";
                }

                return "AVAILABLE";
            }

            string? libPath = Path.GetDirectoryName(Camera.IniFilePath);
            // The count must be exactly 2; one or three matching files fall through to the
            // platform checks.
            if (libPath != null && Directory.GetFiles(libPath, "cublas*", SearchOption.TopDirectoryOnly).Length == 2) {
                return "AVAILABLE";
            }

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)) {
                return "Please install CUDA using the enable-cuda.sh script";
            }

            return isDirectML ? "AVAILABLE" : "Currently unavailable on your operating system";
        }

        /// <summary>
        /// Starts the workspace (only for DefaultWorkspace), then the event server and optional
        /// client, then the command server, and finally reference handling.
        /// </summary>
        public void Start() {

            if (Workspace is DefaultWorkspace defaultWorkspace) {
                defaultWorkspace.Start(this);
            }

            _eventTcpServer.Start();
            _eventTcpClient?.Start();

            _commandTcpServer.Start();

            ReferenceHandler.Start();
        }

        public Action<Exception> OnError { get; set; }

        /// <summary>
        /// Logs by exception kind, then broadcasts the exception as a RuntimeEvent. Coded warnings
        /// log only their coded message and coded errors their innermost exception. A coded
        /// exception with any other LogType is not logged but is still sent. Failures while
        /// reporting are logged together with the original exception and never rethrown, so the
        /// error path can't raise.
        /// </summary>
        public void DefaultOnError(Exception exception) {
            try {
                if (exception is CodedException codedException) {
                    switch (codedException.Type) {
                        case LogType.Warn:
                            Logger.Warn(codedException.CodedMessage);
                            break;
                        case LogType.Error:
                            Logger.Error(RuntimeEvent.GetInnermostException(exception));
                            break;
                    }
                }
                else if (exception is AggregateException aggregateException) {
                    Logger.ErrorAggregateSummary(aggregateException);
                }
                else {
                    Logger.Error(exception);
                }

                SendEvent(new RuntimeEvent(exception));
            }
            catch (Exception e) {
                Logger.Error(e, "Exception while reporting error, original error: {}", exception);
            }
        }

        /// <summary>
        /// Convenience overload wrapping a plain message in a RuntimeEvent; the defaults describe
        /// an initialization event that is logged.
        /// </summary>
        public void SendEvent(string message, string eventName = "InitializationEvent", int eventCode = 6001, bool shouldLog = true) {
            SendEvent(new RuntimeEvent(eventName, message, eventCode) {ShouldLog = shouldLog});
        }

        /// <summary>
        /// The event goes to connected event-server clients and then to the external event server.
        /// An exception from the broadcast skips the external send and is only logged.
        /// </summary>
        public void SendEvent(RuntimeEvent runtimeEvent) {
            try {
                _eventTcpServer.Broadcast(runtimeEvent);
                _eventTcpClient?.SendToEventServer(runtimeEvent);
            } catch (Exception e) {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Initializes a camera with freshly reloaded camera settings, then loads the latest stored
        /// references for it while the state reads Initializing.
        /// </summary>
        public ICamera InitializeCamera(CommandArgs arguments) {

            AssertLicense();

            ReferenceHandler.State = ReferenceHandler.RuntimeState.Initializing;

            try {
                ICamera camera = _cameraLoader.InitializeCamera(arguments, ReloadCameraSetting());
                ReferenceHandler.SetAllReferencesFromLatestFiles(camera, true, arguments.ProgressManager);
                return camera;
            }
            finally {
                // Resets to Idle only if the state is still Initializing, so a state another path
                // set in the meantime is kept; this also runs when initialization throws.
                if (State == ReferenceHandler.RuntimeState.Initializing) {
                    ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;
                }
            }
        }

        /// <summary>
        /// Missing arguments or a missing CameraId both resolve to camera 0.
        /// </summary>
        public static int GetCameraIdFromArguments(CommandArgs? arguments) {
            return arguments?.GetValueInt("CameraId", 0) ?? 0;
        }

        /// <returns>New camera instance with updated settings</returns>
        public ICamera ReInitialize(CommandArgs arguments) {

            AssertLicense();

            if (State.Equals(ReferenceHandler.RuntimeState.Predicting)) {
                StopPredict();
            }

            ICamera camera = ReconnectCamera(arguments);

            string? workflowId = arguments.GetValue("WorkflowId");
            if (workflowId != null) {
                WorkflowHandler.LoadWorkflowFromWorkspace(workflowId, new WorkflowInfo(camera, new WorkflowInfo.LoadWorkflowCommandWithSource(), null) {
                    UseHardwareAcceleration = Workspace.RuntimeSettings.UseHardwareAcceleration,
                    SaveOnnxInputImages = Workspace.RuntimeSettings.SaveOnnxInputImages,
                    RuntimeVersion = BreezeRuntimeUtil.GetVersionStr()
                });
            }
            else if (WorkflowHandler.Workflow != null) {
                WorkflowHandler.Reload(camera);
            }

            if (WorkflowHandler.Workflow != null) {
                if (ReferenceHandler.GetWhiteReference(camera.CameraId) == null) {
                    throw new CodedException(CodedMessage.MissingWhiteReference);
                }
                StartPredict(BroadcastPredictionLines, BroadcastPredictionObject);
            }

            return camera;
        }

        /// <summary>
        /// Defaults for the Tries and TimeBetweenTrialSec arguments of ReconnectCamera.
        /// </summary>
        private const int ReconnectionTrails = 10, ReconnectionSleepSec = 10;

        /// <summary>
        /// Disconnect, initialize and the stability check are each retried on their own with the
        /// same limits. Each phase can fail up to maxTries times, with a sleep after every failure,
        /// before its last exception propagates. Example: with defaults 10 and 10, one phase that
        /// never succeeds blocks for about 100 seconds.
        /// </summary>
        private ICamera ReconnectCamera(CommandArgs arguments) {
            int maxTries = arguments.GetValueInt("Tries", ReconnectionTrails);
            int sleepTimeSec = arguments.GetValueInt("TimeBetweenTrialSec", ReconnectionSleepSec);
            int cameraId = arguments.GetValueInt("CameraId", 0);

            TryAction("Cannot disconnect camera", () => {
                _cameraLoader.DisconnectCamera(cameraId);
            }, maxTries, sleepTimeSec);

            TryAction("Cannot initialize camera", () => {
                _cameraLoader.InitializeCamera(arguments, ReloadCameraSetting());
            }, maxTries, sleepTimeSec);

            // Looked up after initialization so the stability check uses the instance the loader
            // now holds for this id.
            ICamera camera = GetCamera(cameraId);

            TryAction("Camera not stable", () => {
                if (!camera.Stable) {
                    throw new CodedException(CodedMessage.CameraNotStable);
                }
            }, maxTries, sleepTimeSec);

            return camera;

        }

        /// <summary>
        /// Runs action until it returns without throwing, sleeping sleepTimeSec seconds after each
        /// failure, including the last one. It rethrows the final exception once maxTries attempts
        /// are used up. With maxTries of 0 or less the action never runs and nothing is thrown.
        /// </summary>
        private static void TryAction(string message, Action action, int maxTries, int sleepTimeSec) {
            Exception? lastException = null;
            for (int i = 0; i < maxTries; i++) {
                try {
                    action.Invoke();
                    return;
                } catch (Exception e) {
                    lastException = e;
                    Logger.Warn(e, $"{message}, try {i + 1} or {maxTries}. Trying again in {sleepTimeSec} seconds");
                    Thread.Sleep(sleepTimeSec * 1000);
                }
            }

            if (lastException != null) {
                throw lastException;
            }
        }

        /// <summary>
        /// A null id is passed through to the loader as is; the loader throws when no matching
        /// camera exists.
        /// </summary>
        public ICamera GetCamera(int? id = null) {
            return _cameraLoader.GetCameraOrThrowException(id);
        }

        public bool IsCameraConnected(int cameraId) {
            return _cameraLoader.IsConnected(cameraId);
        }

        public ICamera GetCameraFromArguments(CommandArgs arguments) {
            return GetCamera(GetCameraIdFromArguments(arguments));
        }

        /// <summary>
        /// Re-evaluated on each access, so it always targets the current stream server of the
        /// camera loader.
        /// </summary>
        public Action<PixelLineWithTimestamp, StreamType> Broadcast => _cameraLoader.Server.Broadcast;

        public MeasurementSettings GetMeasurementSettings => Workspace.MeasurementSettings;
        public IMeasurementSettings MeasurementSettings => Workspace.MeasurementSettings;

        /// <summary>
        /// Raw lines, prediction lines and server events go over the camera loader's stream server;
        /// prediction and measurement objects go over the event server.
        /// </summary>
        public void BroadcastRawPixelLine(PixelLineWithTimestamp pixelLine) {
            Broadcast.Invoke(pixelLine, StreamType.RawPixelLine);
        }

        public void BroadcastPredictionLines(List<BasePredictionLine> predictionLines, PixelLineWithTimestamp captureTime) {
            _cameraLoader.Server.BroadcastPrediction(predictionLines, captureTime);
        }

        public void BroadcastPredictionObject(PredictionObject predictionObject) {
            _eventTcpServer.Broadcast(predictionObject);
        }

        public void BroadcastMeasurementObject(MeasurementEvent measurementObject) {
            _eventTcpServer.Broadcast(measurementObject);
        }

        public void BroadcastEvent(DataStreamTcpServer.ServerEvent serverEvent) {
            _cameraLoader.Server.BroadcastEvent(serverEvent);
        }

        public void DisconnectCamera(int cameraId = 0) {
            _cameraLoader.DisconnectCamera(cameraId);
        }

        public string InitializeMotor(CommandArgs arguments) {
            return _motorLoader.InitializeMotor(arguments, this);
        }

        /// <summary>
        /// Returns null when no motor with this id has been initialized.
        /// </summary>
        public MotorDriver? GetInitializedMotor(string motorId) {
            return _motorLoader.GetInitializedDevice(motorId);
        }

        public bool DisconnectMotor(string motorId) {
            return _motorLoader.DisconnectMotor(motorId);
        }

        public MultiCameraSettings ReloadCameraSetting() {
            return Workspace.CameraSettings.Reload();
        }

        public SampleMoverSettings ReloadSampleMoverSetting() {
            return Workspace.SampleMoverSettings.Reload();
        }

        /// <summary>
        /// Loads from a file with a caller-built WorkflowInfo, bypassing the camera and motor
        /// selection done by the command overload.
        /// </summary>
        public WorkflowSetup LoadWorkflow(string filePath, WorkflowInfo workflowInfo) {
            return WorkflowHandler.LoadWorkflowFromFile(
                filePath,
                workflowInfo
            );
        }

        /// <summary>
        /// Uses an empty progress object so callers without progress reporting share the same code
        /// path.
        /// </summary>
        public (WorkflowSetup, WorkflowInfo) LoadWorkflow(LoadWorkflowCommand command) {
            return LoadWorkflow(command, BreezeProgressImpl.CreateEmpty());
        }

        /// <summary>
        /// Prepares everything a workflow needs from a command and then loads it. It sets
        /// RecordMode, reloads measurement settings, resolves a single or multi camera and builds
        /// WorkflowInfo with the initialized motors and runtime settings. FilePath takes precedence
        /// over WorkflowId; with neither, it throws a CodedException.
        /// </summary>
        public (WorkflowSetup, WorkflowInfo) LoadWorkflow(LoadWorkflowCommand command, IBreezeProgress argumentsProgressManager) {
            Logger.Info("Loading Workflow");
            RecordMode = string.IsNullOrEmpty(command.MeasurementName) ? RecordMode.NoMeasurement : RecordMode.DefaultMeasurements;
            Workspace.MeasurementSettings.Reload();

            ICamera camera;
            InitializedMotors sampleMover = _motorLoader.InitializedMotors;

            // The command's mode string is parsed with the loader's configured mode as fallback,
            // and the result is stored in the references as well.
            MultiCamera.MultiCameraMode multiCameraMode = ReferenceHandler.References.MultiCameraMode = EnumUtil.ToEnum(command.MultiCameraMode, _cameraLoader.MultiCameraSetting.Mode);
            // A multi camera is built from every loaded camera, with the first initialized motor
            // (or null) as its mover.
            if (_cameraLoader.HasMultiCameras(multiCameraMode)) {
                camera = MultiCamera.Create(multiCameraMode, CameraLoader.GetCameras().Cast<Camera>().ToList(), sampleMover.FirstOrDefault());
            } else {
                camera = GetCamera(command.CameraId);
                // A multi mode was requested but the loader can't serve it, so the references fall
                // back to single-camera mode to match the camera actually used.
                if (MultiCamera.IsMulti(multiCameraMode)) {
                    ReferenceHandler.References.MultiCameraMode = MultiCamera.MultiCameraMode.None;
                }
            }
            camera.MeasurementName = command.MeasurementName;

            WorkflowInfo workflowInfo = new WorkflowInfo(camera, command, sampleMover) {
                UseHardwareAcceleration = Workspace.RuntimeSettings.UseHardwareAcceleration,
                SaveOnnxInputImages = Workspace.RuntimeSettings.SaveOnnxInputImages,
                RuntimeVersion = BreezeRuntimeUtil.GetVersionStr()
            };

            string? filePath = command.FilePath;
            if (!string.IsNullOrEmpty(filePath)) {
                return (WorkflowHandler.LoadWorkflowFromFile(filePath, workflowInfo), workflowInfo);
            }

            // if filePath is not specified, use workflow id
            string? workflowId = command.WorkflowId;
            if (!string.IsNullOrEmpty(workflowId)) {
                return (WorkflowHandler.LoadWorkflowFromWorkspace(workflowId, workflowInfo), workflowInfo);
            }

            throw new CodedException("Either WorkflowId or Xml must be specified");
        }

        public ReferenceHandler.RuntimeState State => ReferenceHandler.State;
        public ReferenceHandler ReferenceHandler { get; }

        /// <summary>
        /// Decides whether an outdated reference is reported. An outdated dark reference is only
        /// reported while predicting; otherwise false is returned and nothing is sent. A white
        /// reference is always reported. True means an event was sent; an unhandled reference type
        /// throws.
        /// </summary>
        private bool ReferenceOutdatedEventHandler(ReferenceType referenceType) {
            if (referenceType == ReferenceType.Dark) {
                if (State != ReferenceHandler.RuntimeState.Predicting) {
                    return false;
                }
                SendEvent(new RuntimeEvent(CodedMessage.DarkReferenceOutdated));
            } else if (referenceType == ReferenceType.White) {
                SendEvent(new RuntimeEvent(CodedMessage.WhiteReferenceOutdated));
            } else {
                throw new Exception("Please handle new enum literal");
            }

            return true;
        }

        /// <summary>
        /// Always a fresh Take with AutoChangeState, so the shutter is closed for the measurement
        /// and reopened afterwards.
        /// </summary>
        public void TakeAndSetDarkReference(ICamera camera, IBreezeProgress progress) {
            TakeDarkReference(new TakeDarkReferenceCommand {
                CameraId = camera.CameraId, Action = nameof(ReferenceHandler.ReferenceAction.Take), AutoChangeState = true
            }, progress);
        }

        /// <summary>
        /// Dispatches on the command's Action, defaulting to Take and to the Dark type. The order
        /// matters: LoadWithoutSet and Clear don't need a connected camera, and everything after
        /// them does. A camera without reference support always gets a zero dark frame. Get returns
        /// the stored reference if there is one and otherwise falls through to taking one. Returns
        /// null for both clear actions.
        /// </summary>
        public DarkReference? TakeDarkReference (
            TakeDarkReferenceCommand? command = null,
            IBreezeProgress? progress = null
        ) {
            command ??= new TakeDarkReferenceCommand();

            ReferenceHandler.ReferenceAction action = EnumUtil.ToEnum(command.Action, ReferenceHandler.ReferenceAction.Take);
            ReferenceType referenceType = EnumUtil.ToEnum(command.Type, ReferenceType.Dark);

            // Only reads the file and updates its header description; the reference is not set or
            // written, and the command's MaxSignal is used instead of a camera's.
            if (action.Equals(ReferenceHandler.ReferenceAction.LoadWithoutSet)) {
                FileHelper.ThrowIfFileNotExists(command.ReferencePath, "Dark reference file not found");

                RawFile rawFile = new RawFile(command.ReferencePath);
                DarkReference darkReferenceWithoutSet = SpectralReference.LoadDark(referenceType, rawFile, new MaxSignal(command.MaxSignal), GetMeasurementSettings);
                RawFileWriter.UpdateDefaultDescription(rawFile.HeaderFile, null, null, darkReferenceWithoutSet.Quality.CreateDescription(), command.IntegrationTime);
                return darkReferenceWithoutSet;
            }

            if (action.Equals(ReferenceHandler.ReferenceAction.Clear)) {
                ReferenceHandler.ClearCurrentDarkReference(command.CameraId);
                return null;
            }

            // Throws when the camera id is unknown, so the actions from here on need a connected
            // camera.
            var camera = GetCamera(command.CameraId);

            if (action.Equals(ReferenceHandler.ReferenceAction.ClearAll)) {
                ReferenceHandler.ClearDarkReferences(camera);
                return null;
            }

            // The loaded reference must match the camera's dimensions before it replaces the
            // current one and is written.
            if (action.Equals(ReferenceHandler.ReferenceAction.LoadAndSet)) {
                if(!File.Exists(command.ReferencePath)) {
                    throw new FileNotFoundException("Dark reference to load not found", command.ReferencePath);
                }

                RawFile rawFile = new RawFile(command.ReferencePath);
                DarkReference darkReference = SpectralReference.LoadDark(referenceType, rawFile, new MaxSignal(camera.MaxSignal), GetMeasurementSettings);
                darkReference.CheckDimensionsOrThrow(camera);
                RawFileWriter.UpdateDefaultDescription(rawFile.HeaderFile, camera, Workflow?.ProjectId, darkReference.Quality.CreateDescription(), command.IntegrationTime);
                ReferenceHandler.SetDarkReference(darkReference, referenceType, command.CameraId);
                ReferenceHandler.WriteReference(camera, darkReference);
                return darkReference;
            }

            // Reached for Take and Get on such cameras, whatever else the command asks, so they
            // always end with a zero frame set.
            if (!camera.HasReference) {
                DarkReference zeroDarkReference = SpectralReference.GetZeroDarkFrame(referenceType, camera);
                ReferenceHandler.SetDarkReference(zeroDarkReference, referenceType, command.CameraId);
                ReferenceHandler.WriteReference(camera, zeroDarkReference);
                return zeroDarkReference;
            }

            if (action.Equals(ReferenceHandler.ReferenceAction.Get) && ReferenceHandler.GetDarkReference(command.CameraId) != null) {
                return ReferenceHandler.GetDarkReference(command.CameraId);
            }

            // The shutter is reopened in finally, so a failed measurement doesn't leave it closed.
            try {
                if (command.AutoChangeState) {
                    CloseShutter(camera);
                }

                return ReferenceHandler.TakeDarkReference(progress, camera, action, referenceType);
            } finally {
                if (command.AutoChangeState) {
                    OpenShutter(camera);
                }
            }
        }

        /// <summary>
        /// Mirrors TakeDarkReference for white references, with two extra paths. LoadIntensity
        /// writes a white intensity reference without setting it and returns null. GetNoSample and
        /// GetNoSampleDirect take the reference internally without the sample mover. Cameras
        /// without reference support get a max-signal white reference instead of a measured one.
        /// </summary>
        public WhiteReference? TakeWhiteReference(TakeWhiteReferenceCommand? command = null, IBreezeProgress? progress = null) {
            command ??= TakeWhiteReferenceCommand.Default;
            progress ??= BreezeProgressImpl.CreateEmpty();

            ReferenceHandler.ReferenceAction action = EnumUtil.ToEnum(command.Action, ReferenceHandler.ReferenceAction.Take);

            // As for dark references, this only reads the file and refreshes its header, using the
            // command's MaxSignal.
            if (action.Equals(ReferenceHandler.ReferenceAction.LoadWithoutSet)) {
                FileHelper.ThrowIfFileNotExists(command.ReferencePath, "White reference file not found");

                RawFile rawFile = new RawFile(command.ReferencePath);
                WhiteReference whiteReferenceWithoutSet = new WhiteReference(rawFile, new MaxSignal(command.MaxSignal), GetMeasurementSettings);
                RawFileWriter.UpdateDefaultDescription(rawFile.HeaderFile, null, null, whiteReferenceWithoutSet.Quality.CreateDescription(), command.IntegrationTime);
                return whiteReferenceWithoutSet;
            }

            if (action == ReferenceHandler.ReferenceAction.Clear) {
                ReferenceHandler.ClearCurrentWhiteReference(command.CameraId);
                return null;
            }

            ICamera camera = GetCamera(command.CameraId);

            if (action == ReferenceHandler.ReferenceAction.ClearAll) {
                ReferenceHandler.ClearWhiteReferences(camera);
                return null;
            }

            if (action.Equals(ReferenceHandler.ReferenceAction.LoadAndSet)) {
                if(!File.Exists(command.ReferencePath)) {
                    throw new FileNotFoundException("White reference to load not found", command.ReferencePath);
                }

                RawFile rawFile = new RawFile(command.ReferencePath);
                WhiteReference whiteReference = new WhiteReference(rawFile, new MaxSignal(camera.MaxSignal), GetMeasurementSettings);
                whiteReference.CheckDimensionsOrThrow(camera);
                RawFileWriter.UpdateDefaultDescription(rawFile.HeaderFile, camera, Workflow?.ProjectId, whiteReference.Quality.CreateDescription(), command.IntegrationTime);
                ReferenceHandler.SetWhiteReference(whiteReference, command.CameraId);
                ReferenceHandler.WriteReference(camera, whiteReference);
                return whiteReference;
            }

            // The intensity reference is checked and written, but never set as the camera's white
            // reference.
            if (action.Equals(ReferenceHandler.ReferenceAction.LoadIntensity)) {
                if(!File.Exists(command.ReferencePath)) {
                    throw new FileNotFoundException("White intensity reference to load not found", command.ReferencePath);
                }

                RawFile rawFile = new RawFile(command.ReferencePath);
                WhiteIntensityReference whiteIntensityReference = new WhiteIntensityReference(rawFile, new MaxSignal(camera.MaxSignal), GetMeasurementSettings);
                whiteIntensityReference.CheckDimensionsOrThrow(camera);
                RawFileWriter.UpdateDefaultDescription(rawFile.HeaderFile, camera, Workflow?.ProjectId, null, command.IntegrationTime);
                ReferenceHandler.WriteReference(camera, whiteIntensityReference);
                return null;
            }

            if (!camera.HasReference) {
                WhiteReference zeroWhiteReference = SpectralReference.GetMaxSignalWhiteReference(camera);
                ReferenceHandler.SetWhiteReference(zeroWhiteReference, command.CameraId);
                ReferenceHandler.WriteReference(camera, zeroWhiteReference);
                return zeroWhiteReference;
            }

            // These actions skip the sample mover path below entirely.
            if (action == ReferenceHandler.ReferenceAction.GetNoSample || action == ReferenceHandler.ReferenceAction.GetNoSampleDirect) {
                return ReferenceHandler.TakeWhiteReferenceInternally(progress, camera, action);
            }

            // With AutoChangeState and a selected mover, the mover runs the take through the given
            // callback. A null result falls through to a plain ReferenceHandler take with the same
            // action.
            SampleMoverSettings.MovSetting? sampleMoverSettingMover = Workspace.SampleMoverSettings.Settings.SelectedMover;
            if (command.AutoChangeState && sampleMoverSettingMover != null)
            {
                WhiteReference? whiteReferenceFromSampleMover = sampleMoverSettingMover.TakeWhiteReference(progress, camera, () => ReferenceHandler.TakeWhiteReference(progress, camera, action));
                if (whiteReferenceFromSampleMover != null)
                {
                    return whiteReferenceFromSampleMover;
                }
            }

            return ReferenceHandler.TakeWhiteReference(progress, camera, action);
        }

        /// <summary>
        /// Rejects null or empty folders before starting the shared diagnostic manager.
        /// </summary>
        public static void StartDiagnostic(string folder) {
            if (string.IsNullOrEmpty(folder)) {
                throw new ArgumentException("Illegal diagnostic folder: '" + folder + "'");
            }
            DiagnosticManager.GetInstance().Start(folder);
        }

        /// <summary>
        /// Saves whatever the shared diagnostic manager has collected.
        /// </summary>
        public static void StopDiagnostic() {
            DiagnosticManager.GetInstance().Save();
        }

        public delegate void FramePredictedEventHandler(List<BasePredictionLine> predictionLines, PixelLineWithTimestamp pixelLineWithTimestamp);
        public delegate void ObjectFoundEventHandler(PredictionObject predictionObject);

        /// <summary>
        /// Uses the loader's default camera when none is given, recreates the precision clock from
        /// the optional system time, sets up predictors under the state lock, and only then starts
        /// the workflow's prediction.
        /// </summary>
        public void StartPredict(FramePredictedEventHandler framePredictedEventHandler, ObjectFoundEventHandler objectFoundEventHandler, ICamera? camera = null, int[]? frameCounts = null, bool createObjectShape = false, Action? predictionStartsEventHandler = null, string? systemTime = null) {
            camera ??= GetCamera();
            PrecisionTime.ReCreateInstance(systemTime);
            InitPredict(camera, createObjectShape, framePredictedEventHandler, objectFoundEventHandler);
            WorkflowHandler.StartPredict(frameCounts, predictionStartsEventHandler);
        }

        /// <summary>
        /// Instantiates workflow and predictors, should be called before StartPredict if workflow is changed
        /// </summary>
        public void InitPredict(ICamera camera, bool createObjectShape, FramePredictedEventHandler? framePredictedEventHandler, ObjectFoundEventHandler? objectFoundEventHandler, IReadOnlyList<int>? cameraIds = null)
        {
            // Validate state before allocating expensive predictor resources
            bool alreadyPredicting = false;
            ChangeState(() => {
                // The check and the predictor setup run under the state lock, so two callers
                // cannot both pass the "already predicting" test; any failure after that test resets the state to
                // Idle and stops a half-started prediction before the exception is rethrown.
                if (State == ReferenceHandler.RuntimeState.Predicting) {
                    // The flag stops the error handler from tearing down the prediction that is
                    // already running when this duplicate call is rejected.
                    alreadyPredicting = true;
                    throw new CodedException("Already predicting");
                }

                WorkflowHandler.InitPredict(camera, createObjectShape, framePredictedEventHandler, objectFoundEventHandler,
                    Workspace.MeasurementSettings.RuntimeQueueSize, cameraIds);
            }, _ => {
                if (!alreadyPredicting) {
                    SetStateToIdleAndStopPredictIfPredicting();
                }
            });
        }

        /// <summary>
        /// The using declaration ends with the try block, so the lock is released before onError
        /// runs. The handler can therefore take the lock again or stop prediction, and the
        /// exception is rethrown afterwards.
        /// </summary>
        private void ChangeState(Action action, Action<Exception> onError) {
            try {
                using var _ = _stateLock.EnterScope();
                action.Invoke();
            } catch (Exception e) {
                onError(e);
                throw;
            }
        }

        /// <summary>
        /// State can be a problem if predict has not finished a frame before ChangeState() tries to stop it
        /// </summary>
        public void SetStateToIdleAndStopPredictIfPredicting()
        {
            // The non-predicting case is settled under the lock; the predicting case leaves the
            // lock first because StopPredict takes it itself.
            using (_stateLock.EnterScope())
            {
                if (State != ReferenceHandler.RuntimeState.Predicting)
                {
                    ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;
                    return;
                }
            }

            StopPredict();
        }

        /// <summary>
        /// Stops and drops the active capture writer; a no-op when none is set.
        /// </summary>
        public void StopCapturePixelLine() {
            if (CapturePixelLine != null) {
                CapturePixelLine.Stop();
                CapturePixelLine = null;
            }
        }

        /// <summary>
        /// The state is switched to Stopping under the lock, so a concurrent call sees it isn't
        /// Predicting and returns early. The slow teardown then runs outside the lock: capture
        /// writer, workflow stop, sample pool, Idle, forced GC.
        /// </summary>
        public void StopPredict(IBreezeProgress? pManager = null, bool waitForPredictToStop = true) {
            using (_stateLock.EnterScope())
            {
                if (State != ReferenceHandler.RuntimeState.Predicting)
                {
                    Logger.Debug($"Not predicting, current state: {State}");
                    return;
                }
                ReferenceHandler.State = ReferenceHandler.RuntimeState.Stopping;
            }

            StopCapturePixelLine();
            WorkflowHandler.StopPredict(pManager, waitForPredictToStop);

            SamplePool.ClearInstance();
            ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;
            GCUtil.ForceGC();

        }

        public void AssertLicense() {
            License.AssertLicense();
        }

        /// <summary>
        /// Starts an asynchronous camera capture and blocks until the camera has passed its ignored
        /// frames. With a folder, lines are also written through a capture writer. Each line goes
        /// to newLineEventHandler and then to the writer. When capture finishes the callback runs,
        /// the state returns to Idle and the writer is stopped. A negative frameCount is logged
        /// without a count.
        /// </summary>
        public void StartCapture(ICamera camera, int frameCount, string folder, Action<PixelLineWithTimestamp> newLineEventHandler, Action captureFinished) {
            AssertLicense();
            ReferenceHandler.State = ReferenceHandler.RuntimeState.Capturing;
            Logger.Info("Start Capture" + (frameCount < 0 ? "" : $" {frameCount} frames"));

            if (!string.IsNullOrEmpty(folder)) {
                CapturePixelLine = new CaptureOnCapture(WorkflowHandler, folder, camera, _motorLoader.InitializedMotors, camera.FieldOfView);
                Logger.Info($"Saving capture in folder {folder}");
            }

            // The task is remembered for Dispose. The camera is passed by ref, so the calls after
            // this one use whatever instance CaptureLines leaves in the variable.
            _startedCaptureTasks.Add(new CameraReader().CaptureLines(ref camera, frameCount, pixelLine => {
                newLineEventHandler(pixelLine);
                CapturePixelLine?.Add(pixelLine, false);
            }, () => {
                    captureFinished();
                    ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;
                    StopCapturePixelLine();
            }, OnError, ReferenceHandler.ReferenceAction.GetNoSample));

            try {
                camera.WaitUntilIgnoredFrames();

                CaptureStartedEvent.Set();
            } finally {
                camera.StopIgnoringFrames();
            }
        }

        /// <summary>
        /// The not-capturing check only logs; StopCapture is called on the camera either way.
        /// </summary>
        public static void StopCapture(ICamera camera, CancellationToken token) {
            if (!camera.IsCapturing()) {
                Logger.Debug("Camera is not capturing");
            }

            Logger.Info("Stop Capture");
            camera.StopCapture(token);
        }

        /// <summary>
        /// Sessions are told before the shutter closes, and buffers are cleared after the wait so
        /// frames taken during the change are dropped.
        /// </summary>
        public void CloseShutter(ICamera camera) {
            if (State == ReferenceHandler.RuntimeState.Predicting) {
                WorkflowHandler.Sessions.ForEach(s => s.OnCloseShutter());
            }
            camera.CloseShutter();
            Thread.Sleep(camera.ShutterWaitMs); // wait for the camera to stop
            camera.ClearBuffers();
        }

        /// <summary>
        /// Sessions are told only after the shutter is open and stale frames are cleared, mirroring
        /// CloseShutter.
        /// </summary>
        public void OpenShutter(ICamera camera) {
            camera.OpenShutter();
            Thread.Sleep(camera.ShutterWaitMs); // wait for the camera to start
            camera.ClearBuffers();

            if (State == ReferenceHandler.RuntimeState.Predicting) {
                WorkflowHandler.Sessions.ForEach(s => s.OnOpenShutter());
            }
        }

        /// <summary>
        /// Prefers the camera of the loaded workflow and falls back to the default camera; output
        /// goes under the workspace runtime path.
        /// </summary>
        public void StartCaptureOnPredict(string name, int maxFrameCount, bool saveObject, bool savePredictRaw = false, bool saveThumbnail = false)
        {
            ICamera camera = WorkflowInfo?.Camera ?? GetCamera();
            CapturePixelLine = new CaptureOnPredict(
                WorkflowHandler,
                ReferenceHandler,
                name, maxFrameCount, Workspace.RuntimePath, camera, _motorLoader.InitializedMotors, camera.FieldOfView, saveObject, savePredictRaw, saveThumbnail);
        }

        /// <summary>
        /// Borrowed on every access; the instance stays owned by _workspace and must not be
        /// disposed by callers.
        /// </summary>
        public IWorkspace Workspace => _workspace.Borrow();

        public WorkflowHandler WorkflowHandler { get; }
        public RtWorkflow? Workflow => WorkflowHandler.Workflow;
        public string TempPath => Workspace.TempPath;
        public WorkflowInfo? WorkflowInfo => WorkflowHandler.WorkflowInfo;
        public WorkflowSetup? GetWorkflowSetup() => WorkflowHandler.WorkflowSetup;
        public string? WorkflowId => WorkflowHandler.WorkflowId;
        public PredictionMode GetPredictionMode() => WorkflowHandler.GetPredictionMode();
        /// <summary>
        /// Null when no session exists; only the first session's handler is exposed.
        /// </summary>
        public PredictionModeHandler? PredictionModeHandler => WorkflowHandler.Sessions.FirstOrDefault()?.Handler;
        public RtFramePredictor? Predictor => WorkflowHandler.Predictor;
        /// <summary>
        /// Both shortcuts read the references of camera 0 only.
        /// </summary>
        public DarkReference? DarkReference => ReferenceHandler.GetDarkReference(0);
        public WhiteReference? WhiteReference => ReferenceHandler.GetWhiteReference(0);

        /// <summary>
        /// Lists the selectable camera providers. Without the camera ini file every provider is
        /// offered, minus the Windows-only ones on other systems. With the ini file, All Cameras=1
        /// offers all of them on any system; otherwise only providers whose own Settings key equals
        /// 1 are kept, in list order. Example: an ini with only the ZalneTia SDK key set to 1
        /// yields just that one entry.
        /// </summary>
        public static IList<string> GetAvailableCameraProviders() {
            List<string> allCameraProviders = new List<string> {
                "Dorvolor LUMO SDK", "INNO-SPEC RedEye (Legacy)", "ZalneTia SDK", "ZalneTia Telops", "ZalneTia Line Profiler",
                "Basler Pylon SDK", "Detection Technology", "Unispectral Camera", "INNO-SPEC RedEye", "Resonon Allied-based",
                "Resonon Basler-based", "IDS Camera", "Sony Camera", "Cubert Camera", "Teledyne Camera", "Qtechnology Camera",
                "HAIP Solutions", "Jallavia Simulator Camera", "Rgb USB Camera", "Generic Camera", "Jallavia Data Server"
            };

            List<string> windowExclusiveCameras = new List<string> {
                "ZalneTia SDK", "ZalneTia Telops", "ZalneTia Line Profiler",
                "Basler Pylon SDK", "Sony Camera", "Resonon Basler-based"
            };

            var iniFile = new IniFile(Camera.IniFilePath);
            if (!iniFile.Exists) {
                if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)) {
                    return allCameraProviders.Where(c => !windowExclusiveCameras.Contains(c)).ToList();
                }
                
                return allCameraProviders;
            }

            if (iniFile.ReadValue("Settings", "All Cameras") == "1") {
                return allCameraProviders;
            }

            List<string> cameraProviders = new List<string>();
            foreach (string cameraProvider in allCameraProviders) {
                if (iniFile.ReadValue("Settings", cameraProvider) == "1") {
                    cameraProviders.Add(cameraProvider);
                }
            }
            return cameraProviders;
        }

        public string WorkspacePath => Workspace.WsPath;
        public Program.SourceProductEnum SourceProduct { get; }
        public CameraLoader CameraLoader => _cameraLoader;
        public MotorLoader MotorLoader => _motorLoader;

        /// <summary>
        /// Builds a JSON status snapshot. Every camera read goes through SafeGet, so one failing
        /// getter yields its default instead of failing the command. Camera fields are null or 0
        /// when no camera resolves from the arguments. Reference validity is reported in seconds,
        /// and system time in UTC ticks of 100 ns, as SystemTimeFormat names.
        /// </summary>
        public CommandResult GetStatus(CommandArgs arguments) {

            ICamera? camera = _cameraLoader.GetCamera(arguments);

            // A lens is reported only when a camera is connected; for ZalneTia cameras the mode
            // replaces "Normal" when it can be read.
            string? cameraLens = camera == null ? null : "Normal";

            if (camera is ZalneTiaCamera zalnetiaCamera) {
                cameraLens = SafeGet(() => zalnetiaCamera.GetMode(), cameraLens);
            }

            var status = new Status {
                State = State.ToString(),
                WorkflowId = WorkflowId,
                CameraName = SafeGet(() => camera?.GetName, null),
                CameraType = SafeGet(() => camera?.GetCameraType, null),
                CameraLens = cameraLens,
                FrameRate = SafeGet(() => camera?.FrameRate ?? 0, 0),
                IntegrationTime = SafeGet(() => camera?.IntegrationTime ?? 0, 0),
                Temperature = SafeGet(() => camera?.Temperature ?? 0, 0),
                DarkReferenceValidTime = (float)ReferenceHandler.GetReferenceValidTimeSpan(ReferenceType.Dark).TotalSeconds,
                WhiteReferenceValidTime = (float)ReferenceHandler.GetReferenceValidTimeSpan(ReferenceType.White).TotalSeconds,
                LicenseExpiryDate = License.GetLicenseExpiryDateString(),
                SystemTime = (ulong)PrecisionTime.UtcTicks,
                SystemTimeFormat = TimeFormat.Utc100NanoSeconds.ToString()
            };
            return new CommandResult(status.ToJson(), false);
        }

        /// <summary>
        /// Returns the getter's value as is, so null passes through for reference types. Only a
        /// thrown exception is replaced by defaultValue, and it is logged as a warning.
        /// </summary>
        private static T SafeGet<T>(Func<T?> getter, T? defaultValue)
        {
            try
            {
                T? value = getter();
                return value!;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "SafeGet: getter threw an exception, returning default value");
                return defaultValue!;
            }
        }

        /// <summary>
        /// Serialized with Newtonsoft.Json, so property names become the JSON keys clients read.
        /// </summary>
        public class Status {
            public string? State { get; set; }
            public string? WorkflowId { get; set; }
            public string? CameraName { get; set; }
            public string? CameraType { get; set; }
            public string? CameraLens { get; set; }
            public float FrameRate { get; set; }
            public float IntegrationTime { get; set; }
            public float Temperature { get; set; }
            public float DarkReferenceValidTime { get; set; }
            public float WhiteReferenceValidTime { get; set; }
            public string LicenseExpiryDate { get; set; }
            public ulong SystemTime { get; set; }
            public string? SystemTimeFormat { get; set; }
            public string ToJson(bool indented = false) => Newtonsoft.Json.JsonConvert.SerializeObject(this, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Sent as its name in SystemTimeFormat so clients know the unit of SystemTime.
        /// </summary>
        public enum TimeFormat
        {
            Utc100NanoSeconds = 1
        }

        /// <summary>
        /// Warms up the camera named by the arguments, reporting through the arguments' progress
        /// manager, and returns no payload.
        /// </summary>
        public CommandResult PreCaptureWarmup(CommandArgs arguments) {
            var camera = GetCameraFromArguments(arguments);
            camera.PreCaptureWarmup(arguments.ProgressManager);

            return new CommandResult(null, true);
        }

        /// <summary>
        /// Teardown order: prediction is stopped before the workflow handler is disposed, servers
        /// and references are released before the loaders, and capture tasks are awaited before the
        /// token is cancelled. Any exception in this sequence ends the process through the
        /// fatal-exit helper.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_isDisposed) {
                // Marked first: Exit disposes on its own task and Program disposes again once the
                // token is cancelled, so a second call must not run the steps again.
                _isDisposed = true;
                if (disposing) {
                    try {
                        StopPredict();

                        WorkflowHandler?.Dispose();

                        _eventTcpServer?.Dispose();
                        _eventTcpClient?.Dispose();

                        ReferenceHandler.CleanUp();
                        _cameraLoader.Dispose();
                        _motorLoader.Dispose();
                        _commandTcpServer.Dispose();
                        _workspace.Dispose();

                        CapturePixelLine?.CleanUp();

                        DiagnosticManager.ClearInstance();
                        CaptureStartedEvent.Dispose();

                        // Waits for every capture task started through StartCapture.
                        Task.WaitAll(_startedCaptureTasks.ToArray());
                        _cancellationTokenSource?.Cancel();
                    } catch (Exception e) {
                        ConsoleUtil.ExitWithFatalException(Logger, e, "Runtime.Dispose");
                    }
                }
            }
        }

        /// <summary>
        /// Runs the managed teardown and suppresses finalization for this instance.
        /// </summary>
        public void Dispose() {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
