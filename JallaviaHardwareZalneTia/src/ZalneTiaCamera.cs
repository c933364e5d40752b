/*
 * Drives one zalnetia camera as a device Camera that supports lens modes, temperature readings and
 * trigger switching. A static CameraManager is read from a settings folder and shared by every
 * instance. Instance creates or rebuilds it, cameras are found in it by id, and a constructor
 * count decides when Dispose frees it. Initialize finds the camera, waits until it is ready, and
 * sets buffers, lens, averaging, temperature compensation, image option and trigger. Each capture
 * then runs PreCaptureFrames, repeated CaptureFrame calls and PostCaptureFrames. Master and slave
 * cameras order their start and stop through a static event, and frame numbers continue across
 * captures through an offset.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using zalnetia;
using NLog;
using Logger = NLog.Logger;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Hardware.ZalneTia;

/// <summary>
///     Class resembling the common functions for HySpec cameras.
/// </summary>
public class ZalneTiaCamera : Device.Devices.Cameras.Camera, IModes, ITemperatureCamera
{
    /// <summary>
    /// The value is 1000*1000*100 = 100,000,000 ticks of 100 ns, which is 10 s. CaptureFrame reads
    /// the sensor temperature again only when a frame's time is more than this past the cached
    /// reading.
    /// </summary>
    private const long TemperatureDiffTicks = 1000 * 1000 * 100; // ns *100
    /// <summary>
    /// Guards creating or replacing the shared CameraManager in Instance, so concurrent callers
    /// never build two managers.
    /// </summary>
    private static readonly Lock LockObject = new();
    
    // Constants
    private static readonly long EpochTicks = DateTime.UnixEpoch.Ticks;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// One CameraManager shared by every ZalneTiaCamera; it is disposed only when _instanceCounter
    /// drops back to zero.
    /// </summary>
    private static CameraManager? _instance;
    /// <summary>
    /// Made again each time the manager is rebuilt, and disposed together with the manager when the
    /// last camera goes.
    /// </summary>
    private static ZalneTiaLoggerCallback? _zalnetiaLoggerCallback;
    /// <summary>
    /// Created only by a camera initialized as Master. Because it is static, a slave in the same
    /// process waits on or sets the same event. On start the slave sets it and the master waits for
    /// it; on stop the roles are reversed.
    /// </summary>
    private static ManualResetEventSlim? _masterSlaveEvent;
    /// <summary>
    /// Cleared while a reference capture runs, so each camera then starts and stops on its own.
    /// PostCaptureFrames sets it again.
    /// </summary>
    private static bool _isMasterSlaveSequenceActive;
    /// <summary>
    /// Raised by every constructor call, and lowered in Dispose only while a manager exists. The
    /// shared manager is freed when it reaches zero.
    /// </summary>
    private static int _instanceCounter;
    /// <summary>
    /// The folder the current manager was read from. Instance compares it with each requested path
    /// to decide whether to rebuild.
    /// </summary>
    private static string? _settingsFolderPath;

    private zalnetia.Camera? _camera;
    private DataBuffer _dataBuffer = null!;
    /// <summary>
    /// The trigger to put back after CloseShutter or a reference capture has forced Internal.
    /// </summary>
    private string? _previousTrigger;
    /// <summary>
    /// Bytes in one frame: height × width × 2, matching DataSize.SIZE_2.
    /// </summary>
    private int _bufferSize;

    /// <summary>
    /// The camera frame number plus offset of the last delivered frame. PreCaptureFrames turns it
    /// into the next offset.
    /// </summary>
    private long _currentFrame;
    /// <summary>
    /// Added to the camera's frame numbers so numbering continues. If the last capture ended at
    /// 120, camera frame 5 of the next capture is reported as 125.
    /// </summary>
    private long _frameNumberOffset;

    private bool _isDisposed;
    private bool _master;

    /// <summary>
    /// While empty, RgbBands reports the camera's default bands instead.
    /// </summary>
    private string _customRgbBands = "";
    private ImageOptions _imageOption;
    /// <summary>
    /// True only for a ZalneTiaStepperTableMotor. CaptureFrame then drops frames until the stage
    /// reports target speed reached.
    /// </summary>
    private bool _synchronizeWithStage;

    public ZalneTiaCamera(IRuntime runtime) : base(runtime)
    {
        // Counted even if Initialize is never called; Dispose balances it.
        _instanceCounter++;
    }

    private static bool IsZalneTiaDirectory(string settingsFilePath)
    {
        // A folder qualifies only if it exists and holds at least one file whose extension is .set
        // in any letter case.
        return Directory.Exists(settingsFilePath) && Directory.GetFiles(settingsFilePath)
            .Any(f => string.Equals(Path.GetExtension(f), ".set", StringComparison.InvariantCultureIgnoreCase));
    }

    public static CameraManager Instance(CommandArgs arguments)
    {
        lock (LockObject)
        {
            var settingsFolderPath = arguments.GetValue("SetFilePath", ZalneTiaHelper.GetZalneTiaDefaultHome());
            // An empty SetFilePath falls back to the ZalneTia default home.
            if (string.IsNullOrEmpty(settingsFolderPath)) settingsFolderPath = ZalneTiaHelper.GetZalneTiaDefaultHome();

            // The manager is rebuilt when none exists, or when a different folder is requested and
            // that folder qualifies. A different folder with no .set files keeps the current
            // manager and the old path. For example, after a build from A, a request for an empty
            // folder B still returns A's manager.
            if (_instance == null || (settingsFolderPath != _settingsFolderPath && IsZalneTiaDirectory(settingsFolderPath)))
            {
                _instance?.Dispose();
                _settingsFolderPath = settingsFolderPath;
                Logger.Info("ZalneTiaLibrary version: " + CameraManager.getLibraryVersion());
                Logger.Info("Set path: " + settingsFolderPath);

                _zalnetiaLoggerCallback = ZalneTiaLoggerCallback.GetLoggerCallback(arguments.OnError);

                _instance = new CameraManager();
                _instance.readSettingsFromPath(_settingsFolderPath);
                try
                {
                    _instance.detectCameras(false);
                }
                catch (TargetInvocationException e) when (e.InnerException is SEHException)
                {
                    // A native SEH fault raised through reflection is reported as conflicting
                    // runtime DLLs; any other exception passes through unchanged.
                    throw new InvalidOperationException("Runtime DLL files in conflict.", e);
                }
            }
        }

        return _instance;
    }

    public static bool HasInstance => _instance != null;

    public override float IntegrationTime
    {
        get => _camera!.getIntegrationTime();
        // Rounds to the nearest whole unit, so 12.6 gives (uint)13.1 = 13. It keeps the current
        // frame rate and averaging.
        set => AdjustCaptureParameters((uint)(value + 0.5), FrameRate, (ushort)FramesToAverage);
    }

    public override float MaxFrameRate
    {
        get
        {
            double maxFrameRate = 0;
            _camera!.getParameter("max_framerate", ref maxFrameRate);
            return (float)maxFrameRate;
        }
    }


    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
    {
        var cameraTypes = new List<string>();

        var cameraManager = Instance(arguments);
        // Lists the id of each camera the shared manager detected.
        for (uint i = 0; i < cameraManager.getCount(); i++)
        {
            var camera = cameraManager.getCameraByIndex(i);
            cameraTypes.Add(camera.getId());
        }

        return cameraTypes.Select(t => new CameraTypeItem(t)).ToArray();
    }

    /// <summary>
    /// Changes integration time, frame rate and averaging as one set, stopping acquisition first if
    /// it is running. The frame period is 1,000,000 / frame rate, which is the inverse of what the
    /// FrameRate getter computes.
    /// </summary>
    protected void AdjustCaptureParameters(uint integrationTime, double frameRate, ushort averageFrames)
    {
        Logger.Debug("adjustCaptureParameters with - integrationtime: " + integrationTime + ", framerate: " + frameRate +
                  " average frames: " + averageFrames);

        var isCapturing = IsCapturing();
        if (isCapturing)
            _camera!.stopAcquisition();

        try
        {
            var framePeriod = _camera!.getFramePeriod();

            double framePeriodHardwareLimit = MaxFrameRate;
            // Rounded to the nearest value: a rate of 300 gives 3333.33 + 0.5, which truncates to
            // 3333.
            uint framePeriodNew = (uint)((1000 * 1000) / frameRate + 0.5); // Rounding
            // A rate above MaxFrameRate is clamped to the hardware-limit period. With a maximum of
            // 400 and a request of 500, the period becomes 2500.
            if (frameRate > framePeriodHardwareLimit)
            {
                // loss of precision to clock unit 10 ns 
                if (1000 * 1000 % (int)framePeriodHardwareLimit == 0)
                    framePeriodNew = (uint)(1000 * 1000 / framePeriodHardwareLimit);
                else
                    framePeriodNew = (uint)(1000 * 1000 / framePeriodHardwareLimit);
            }

            // Especially for MWIR, but may also apply to VNIR.
            // First set integration time, secondly frameRate, or we may hit frameRate < integrationTime.
            if (_camera.setFramePeriod(framePeriodNew) == ReturnCode.OK)
            {
                // If the camera rejects the integration time, the old frame period is put back so
                // the earlier pair stays in force.
                if (_camera.setIntegrationTime(integrationTime) != ReturnCode.OK)
                    _camera.setFramePeriod(framePeriod);
            }

            // 200 is used unless getParameter writes another value.
            uint readoutTime = 200;
            _camera.getParameter("readout_time", ref readoutTime);
            Logger.Debug("readout_time: " + readoutTime);
            // Integration time plus readout time must fit in one frame period. With a period of
            // 3333, readout 200 and integration 4000, integration is cut to 3133.
            if (integrationTime + readoutTime > framePeriodNew)
            {
                Logger.Debug("integration time exceeded max, changing to highest possible: " +
                             (framePeriodNew - readoutTime));
                _camera.setIntegrationTime(framePeriodNew - readoutTime);
            }

            _camera.setAverageFrames(averageFrames);
        }
        finally
        {
            if (IsCapturing())
                StartAcquisition();
        }
    }


    public override int FramesToAverage
    {
        get => _camera!.getAverageFrames();
        // The current integration time is truncated to a whole number here rather than rounded.
        set => AdjustCaptureParameters((uint)IntegrationTime, FrameRate, (ushort)value);
    }

    public override string SpectralROI
    {
        // Returns the ROI as semicolon-joined integers, or the SPECTRAL_NOT_SUPPORTED marker if
        // the camera lacks the feature.
        get => !_camera!.getSpectralROISupport()
            ? "SPECTRAL_NOT_SUPPORTED"
            : string.Join(";", _camera.getSpectralROI());
        set
        {
            // Expects a form like "10;20;30". Any part that is not an integer makes int.Parse
            // throw before the camera is called.
            var spectralROI = new IntVector(value.Split(';').Select(int.Parse));
            if (_camera!.setSpectralROI(spectralROI) is not ReturnCode.OK)
                throw new ArgumentException($"Could not set spectral roi, S/N:{SerialNumber}");
        }
    }

    public override string SpatialROI
    {
        get
        {
            uint firstLine = 0;
            uint lineCount = 0;
            var rc = _camera!.getSpatialROI(ref firstLine, ref lineCount);
            // A camera without the feature gives a marker string; any other non-OK code throws.
            if (rc is ReturnCode.SPATIAL_NOT_SUPPORTED)
                return "SPATIAL_NOT_SUPPORTED";
            if (rc is not ReturnCode.OK)
                throw new ArgumentException("Unsupported result");
            return $"{firstLine};{lineCount}";
        }
        set
        {
            // Expects "first;count", such as "100;200". Fewer than two parts throw an index
            // exception.
            _camera!.setSpatialROI(uint.Parse(value.Split(";")[0]), uint.Parse(value.Split(";")[1]));
        }
    }

    public override float FrameRate
    {
        get
        {
            // Returns 0 when there is no camera or the period is 0, so there is no division by
            // zero. A period of 10000 gives 100.
            if (_camera != null)
            {
                var framePeriod = _camera.getFramePeriod();
                if (framePeriod > 0)
                    return 1000 * 1000f / framePeriod;
            }

            return 0;
        }
        set
        {
            AdjustCaptureParameters(_camera!.getIntegrationTime(), value, (ushort)FramesToAverage);
            Logger.Debug("FrameRate changed to: " + FrameRate);
        }
    }

    /// <summary>
    /// The layout is BIP: width is the spatial axis, height the spectral axis.
    /// </summary>
    public override int ImageWidth => (int)_camera!.getSpatialSize();

    public override int ImageHeight => (int)_camera!.getSpectralSize();

    public override string Wavelengths => ZalneTiaHelper.GetWavelengthsFromVector(_camera!.getSpectralCalibrationMatrix());

    public override string AllWavelengths => ZalneTiaHelper.GetWavelengthsFromVector(_camera!.getFullSpectralCalibrationMatrix());

    public override float MaxSignal => _camera!.getMaxPixelValue();

    public override string ImageOption => _imageOption.ToString();

    public string SerialNumber
    {
        get
        {
            try
            {
                // Any failure, including a missing camera, gives "N/A", so error messages can
                // always include it.
                var serialNumber = _camera!.getSerialNumber();
                return serialNumber.ToString();
            }
            catch
            {
                return "N/A";
            }
        }
    }

    /// <summary>
    /// Temperature reported by camera, FOR TESTING ONLY. 
    /// </summary>
    public float TemperatureForTest { get; set; }

    public override float Temperature
    {
        get
        {
            // Any positive test value replaces the sensor reading.
            if (TemperatureForTest > 0)
                return TemperatureForTest;

            double temperature = 0;
            // On a failed read the error is logged and whatever temperature holds is returned, 0
            // unless the call wrote to it.
            var rc = _camera!.getSensorTemperature(ref temperature);
            if (rc is not ReturnCode.OK)
                Logger.Error($"Getting of sensor temperature returned: {rc}, S/N:{SerialNumber}");

            return (float)temperature;
        }
    }

    /// <summary>
    /// Pairs a temperature reading with the UTC ticks it stands for.
    /// </summary>
    public record TemperatureTime(float Value, long UtcTicks);
    
    /// <summary>
    /// Cache temperature value together with its capture time.
    /// Update latest temperature time when new epoch time diff > 10 s from the cached one.
    /// </summary>
    public TemperatureTime? CurrentTemperatureTime { get; set; }

    /// <summary>
    /// Filled in Initialize with ImageHeight rows and two coefficient columns, but only for the
    /// models checked there.
    /// </summary>
    public float[,]? TemperatureAdjustment { get; set; }
    public float TemperatureDiff { get; set; }

    public override DataSize DataSize => DataSize.SIZE_2;
    

    public override Interleave Interleave => Interleave.BIP;

    public override string GetName => "ZalneTia SDK";

    public override string? GetCameraType => _camera?.getId();


    public override string RgbBands
    {
        get
        {
            if (_customRgbBands.Length > 0)
                return _customRgbBands;

            // Reads the default_R, default_G and default_B parameters. Without a camera all three
            // stay 0.
            var bands = new uint[3];
            var colors = new[] { "R", "G", "B" };
            for (var i = 0; i < bands.Length; i++)
                _camera?.getParameter("default_" + colors[i], ref bands[i]);
            return $"{BandToString(bands[0])};{BandToString(bands[1])};{BandToString(bands[2])}";
        }
        set => _customRgbBands = value;
    }

    private static string BandToString(uint band)
    {
        // Shifts a 1-based band to 0-based and keeps 0 as "0": 5 gives "4", 0 gives "0".
        return band == 0 ? "0" : (band - 1).ToString();
    }

    public override string ReadoutTime
    {
        get
        {
            uint readout = 0;
            _camera?.getParameter("readout_time", ref readout);
            return $"{readout}";
        }
    }

    public override string ReMatrix
    {
        get
        {
            var remx = _camera!.getREMatrix();
            // Allocates 8 bytes for each pixel and returns the matrix bytes as Base64.
            var ba = new byte[ImageHeight * ImageWidth * 8];

            remx.copyToBytes(ba);
            return Convert.ToBase64String(ba);
        }
    }

    public string Trigger
    {
        get
        {
            return _camera!.getUseExternalTrigger() ? "External" : "Internal";
        }
        set
        {
            // Matched without regard to case. Any other value, such as "Default", leaves the
            // trigger as it is.
            if (value.EqualsIgnoreCase("Internal"))
                _camera!.setUseExternalTrigger(false);
            if (value.EqualsIgnoreCase("External"))
                _camera!.setUseExternalTrigger(true);
        }
    }


    public static string[] GetModes(CommandArgs arguments)
    {
        var camera = GetCameraByName(arguments);


        // Each mode is "index#lensname". If no camera matches, the list is empty.
        var nlens = camera?.getLensCount() ?? 0;
        var modeValues = new List<string>();
        for (uint i = 0; i < nlens; i++) modeValues.Add($"{i}#{camera!.getLensNameFromId(i)}");
        return modeValues.ToArray();
    }

    // Note: All known ZalneTia cameras have used filter wheel to select lens,
    // but some instruments may change the LensId to mirror different lenses or other image "paths".
    public void SetMode(string modeId)
    {
        // modeId must be a plain unsigned number; anything else throws from uint.Parse before the
        // camera is called.
        var rc = _camera!.useLensId(uint.Parse(modeId));
        if (rc is not ReturnCode.OK)
            throw new ArgumentException(
                $"Could not set Lens id: '{modeId}', code: {(int)rc}, reason: {FormatReturnCode(rc)}");
    }

    private static string FormatReturnCode(ReturnCode code)
    {
        // Turns the enum name into readable words: A_B becomes "a b".
        return code.ToString().Replace("_", " ").ToLower();
    }

    public string GetMode()
    {
        return _camera!.getLensName();
    }

    public int GetModeId() => (int)_camera!.getLensId();

    public void SetModeId(int modeId) => SetMode(modeId.ToString());

    public override bool Shutter => _camera!.getShutterStatus() == ShutterStatus.OPEN;

    public override void OpenShutter()
    {
        var rc = _camera!.openShutter();
        if (rc is not ReturnCode.OK)
            Logger.Warn("Opening of shutter returned: " + rc);

        // Puts back External only if CloseShutter recorded it.
        if (_previousTrigger == "External")
        {
            Trigger = _previousTrigger;
        }
    }

    public override void CloseShutter()
    {
        var rc = _camera!.closeShutter();
        if (rc is not ReturnCode.OK)
            Logger.Warn("Closing of shutter returned: " + rc);

        // Any trigger other than Internal is recorded as External and then forced to Internal
        // while the shutter is closed.
        if (Trigger != "Internal")
        {
            _previousTrigger = "External";
            Trigger = "Internal";
        }
    }

    public override void Initialize(CommandArgs arguments)
    {
        // This lookup also creates or refreshes the shared manager from SetFilePath.
        _camera = GetCameraByName(arguments);
        if (_camera == null)
        {
            var cameraManager = Instance(arguments);
            var cameraType = arguments.GetValue("CameraType", "");
            var message = new StringBuilder();
            message.AppendLine("Could not find requested camera:");
            message.AppendLine(cameraType);
            message.AppendLine();
            message.AppendLine("Available cameras are:");
            message.AppendLine();
            // Lists every detected id so the error shows which CameraType values would work.
            for (var i = 0; i < cameraManager.getCount(); i++)
            {
                var camera = cameraManager.getCameraByIndex((uint)i);
                message.AppendLine(camera.getId());
            }

            throw new InvalidOperationException(message.ToString());
        }

        var bufferSize = arguments.GetValueInt("BufferSize", 1024);
        var bufferSizePreprocessing = arguments.GetValueInt("BufferSizePreProcessing", 128);

        // Verify temperature below threshold before initializing camera

        var progressManager = arguments.ProgressManager;
        // Polls every 500 ms, showing the temperature, until the camera allows init. If the user
        // aborts, the method returns and leaves the camera uninitialized.
        while (!_camera.readyForInit())
        {
            // Allow cancellation.
            if (progressManager.IsAborted())
                return;

            progressManager.InfoText =
                $"Camera {_camera.getId()} is cooling down. " +
                $"Current temperature: {DataFormat.FormatTemperature(Temperature)}";

            ThreadUtil.Sleep(500);
        }

        // BufferSize and BufferSizePreProcessing default to 1024 and 128.
        _camera.init((uint)bufferSize, (uint)bufferSizePreprocessing);

        var lensId = arguments.GetValue("LensId", "0");
        Logger.Debug("Setting lens to id '" + lensId + "'");
        // The lens is chosen after init and before initAcquisition; LensId defaults to "0".
        SetMode(lensId);

        _camera.initAcquisition();

        if (arguments.Contains("ExternalTrigger"))
        {
            _camera.setUseExternalTrigger(arguments.GetValueBool("ExternalTrigger", false));
        }

        // Goes through the property, so AdjustCaptureParameters also checks integration time
        // against the frame period.
        FramesToAverage = arguments.GetValue("FramesToAverage", 1);
        SetMotorType(arguments.GetValue("MotorType", "translation"));
        
        // Model 300 = SWIR, -1 = FX10
        var modelId = (int)_camera.getModelId();
        // The compensation list holds two columns back to back. With a height of 3,
        // [a0,a1,a2,b0,b1,b2] becomes rows (a0,b0), (a1,b1), (a2,b2), so the list needs at least 2
        // × ImageHeight values.
        if (modelId is -1 or (int)ModelId.FX10_MWIR)
        {
            var compModel = _camera.getTemperatureCompensationModel();
            if (compModel is not null && compModel.getList().Count > 0)
            {
                var cmValues = compModel.getList();

                TemperatureAdjustment = new float[ImageHeight, 2];
                for (var index = 0; index < TemperatureAdjustment.GetLength(0); index++)
                {
                    TemperatureAdjustment[index, 0] = (float)cmValues[index];
                    TemperatureAdjustment[index, 1] = (float)cmValues[TemperatureAdjustment.GetLength(0) + index];
                }

                TemperatureDiff = arguments.GetValue("TemperatureDiff", 0.5f);
            }
        }

        // The default and any unmatched name give RAW_BP.
        _imageOption = GetImageOption(arguments.GetValue("ImageOption", nameof(ImageOptions.RAW_BP)));

        var controlMode = arguments.GetValue("ControlMode", "Disabled"); // Disabled or Master or Slave
        if (controlMode.EqualsIgnoreCase("Master"))
        {
            _master = true;
            // Only a master creates the event. A slave with no master initialized finds it null,
            // so its start and stop take the plain path.
            _masterSlaveEvent = new ManualResetEventSlim();
            _isMasterSlaveSequenceActive = true;
        }

        // The default "Default" matches neither trigger name, so the camera keeps its trigger
        // while _previousTrigger stores "Default".
        Trigger = _previousTrigger = arguments.GetValue("Trigger", "Default");

        CameraPushesFrames = false;

        if (CameraPushesFrames)
        {
            // with exception in GetNextFrame
            StartAcquisition();
            Task.Run(() =>
            {
                while (!_isDisposed) CaptureFrame(OnFrameCallback);
            });
        }
    }

    public override void SetMotorType(string type)
    {
        // Only a positive field of view replaces the current one.
        var fov = ZalneTiaHelper.GetFieldOfView(_camera, type);
        if (fov > 0)
            FieldOfView = (float)fov;
    }

    private static ImageOptions GetImageOption(string value)
    {
        // Matches by suffix in enum order, and the first match wins; for example, "RAW_BP" matches
        // itself.
        if (!string.IsNullOrEmpty(value))
            foreach (var imageOption in Enum.GetValues<ImageOptions>())
                if (imageOption.ToString().EndsWith(value))
                    return imageOption;

        // Default return value:
        return ImageOptions.RAW_BP;
    }

    private static zalnetia.Camera? GetCameraByName(in CommandArgs arguments)
    {
        // Compares ids exactly and case-sensitively, returning null when none match.
        var cameraType = arguments.GetValue("CameraType", "");
        var cameraManager = Instance(arguments);
        for (uint i = 0; i < cameraManager.getCount(); i++)
        {
            var camera = cameraManager.getCameraByIndex(i);
            if (cameraType == camera.getId())
                return camera;
        }
        return null;
    }

    public override void SetMotorForScan(MotorDriver motor)
    {
        if (motor is ZalneTiaStepperTableMotor zalneTiaStepperTableMotor)
        {
            // With stage metadata attached, each frame carries the stage's target_speed_reached
            // flag that CaptureFrame checks.
            _camera!.setIncludeStageMetadata(zalneTiaStepperTableMotor.TranslationStage);
            _synchronizeWithStage = true;
            return;
        }

        // Stage will be null for rotor-stage and actuator-stage. 
        _camera!.setIncludeStageMetadata(null);
        _synchronizeWithStage = false;
    }

    public override void PreCaptureWarmup()
    {
        if (!CameraPushesFrames)
        {
            // Blocks until the camera's pre-acquisition step finishes.
            _camera!.preAcquisition();
            _camera!.waitForPreAcquisitionComplete();
        }
    }

    public override void PreCaptureFrames()
    {
        // Must run before any CaptureFrame. It sets the numbering offset and seeds
        // CurrentTemperatureTime, which CaptureFrame dereferences.
        _frameNumberOffset = _currentFrame;
        _currentFrame = 0;
        
        CurrentTemperatureTime = new TemperatureTime(Temperature, PrecisionTime.UtcTicks);
        
        // One buffer of 2 bytes per pixel is reused and overwritten by every frame.
        _bufferSize = ImageHeight * ImageWidth * 2;
        _dataBuffer = new DataBuffer(new byte[_bufferSize]);
        // During a reference capture with the sequence active, the sequence is switched off and
        // the trigger forced to Internal. PostCaptureFrames restores both.
        if (OnFrameCallback.IsReferenceCapture)
            if (_isMasterSlaveSequenceActive)
            {
                _isMasterSlaveSequenceActive = false;
                _previousTrigger = Trigger;
                Trigger = "Internal";
                // Master <=> slave relation is only when 'Trigger=Internal'
                // Also disable OpenShutter or else the flow will lock for
                // until capture has been initiated for both cameras.
            }

        if (!CameraPushesFrames)
            StartAcquisition();
    }

    private void StartAcquisition()
    {
        // Prepare timeouts:
        var firstFrameTimeOutMs = (uint)(3000 + 110 * _camera!.getFramePeriod() / 1000.0);

        // The slave starts without waiting and then sets the event. The master waits for that, so
        // the slave is armed before the master starts with a timeout. The master then resets the
        // event for the stop phase.
        if (ShouldPreformMasterSlaveSequence)
        {
            if (_master)
            {
                // Run start code first, as master
                _masterSlaveEvent!.Wait();
                var rc1 = _camera!.setEventOutputEnabled(true);
                if (rc1 is not ReturnCode.OK)
                    throw new CodedException(CodedMessage.ZalneTiaError,
                        $"Could not set EventOutPutEnabled(true), error code: {rc1}, S/N:{SerialNumber}");
                
                var rc = _camera!.startAcquisition(firstFrameTimeOutMs);
                if (rc is not ReturnCode.OK)
                    throw new CodedException(CodedMessage.ZalneTiaError,
                        $"Could not start acquisition: timeout {firstFrameTimeOutMs} ms, error code: {rc}, S/N:{SerialNumber}");
                _masterSlaveEvent.Reset();
            }
            else
            {
                // Run follower code first, as firstFrameTimeOutMs are expected for this one.
                var rc = _camera!.setEventOutputEnabled(true); 
                if (rc is not ReturnCode.OK)
                    throw new CodedException(CodedMessage.ZalneTiaError,
                        $"Could not set EventOutPutEnabled(true)error code: {rc}, S/N:{SerialNumber}");
                rc = _camera!.startAcquisitionNoWait();
                if (rc is not ReturnCode.OK)
                    throw new CodedException(CodedMessage.ZalneTiaError,
                        $"Could not start acquisition no wait: error code: {rc}, S/N:{SerialNumber}");
                _masterSlaveEvent!.Set();
            }
        }
        else
        {
            // Without a master/slave sequence a fixed 20000 ms first-frame timeout is used.
            var rc = _camera!.startAcquisition(20000);
            if (rc is not ReturnCode.OK)
                throw new Exception(
                    $"Could not start acquisition: timeout 20000 ms, error code: {rc}, S/N:{SerialNumber}");
        }
    }

    public override void CaptureFrame()
    {
        CaptureFrame(OnFrameCallback);
    }

    public void CaptureFrame(OnFrameCallback? callback)
    {
        // Waits up to 500 for a frame. An empty buffer means no frame: no callback, and the
        // counters stay unchanged.
        var imageLineUnsignedShort = _camera!.getNextImage(_imageOption, 500);
        if (callback == null || imageLineUnsignedShort.buffer.size == 0)
        {
            return;
        }

        // Unless the callback ignores frames, frames taken before the stage reaches target speed
        // are counted in IgnoreFrameCount and dropped.
        if (!callback.IgnoreFrames && _synchronizeWithStage && !imageLineUnsignedShort.stage.target_speed_reached)
        {
            // Do not wait here, let cancel logic in caller decide when to break.
            callback.IgnoreFrameCount++;
            return;
        }
        // Host nanoseconds become 100 ns ticks added to the Unix epoch: 1,000,000,000 ns is
        // 10,000,000 ticks, one second after the epoch.
        var timestampNs = imageLineUnsignedShort.timestamp_host_ns;
        // Get hyspec time from epoch time.
        var epochTicks = EpochTicks + (long)(timestampNs / 100);

        imageLineUnsignedShort.buffer.copyToBytes(_dataBuffer.Data);
        var frameNumber = (long)imageLineUnsignedShort.stat.frame_number +
                          _frameNumberOffset;
        var behindFrames = (int)imageLineUnsignedShort.stat.behind_frames;

        if (epochTicks - CurrentTemperatureTime!.UtcTicks > TemperatureDiffTicks)
            CurrentTemperatureTime = new TemperatureTime(Temperature, epochTicks);
        callback.OnFrame(_dataBuffer, epochTicks, frameNumber, behindFrames,
            CurrentTemperatureTime.Value);
        // Saved so the next PreCaptureFrames continues numbering from here.
        _currentFrame = frameNumber;
    }

    public override void PostCaptureFrames()
    {
        // If already closed, ignore call. Prevents late indications in call stack.
        if (_camera != null && !CameraPushesFrames)
        {
            // Stopping mirrors starting: the master stops, turns off event output and signals. The
            // slave waits for that signal before stopping, then resets the event.
            _camera.releaseImage();
            if (ShouldPreformMasterSlaveSequence)
            {
                if (_master)
                {
                    _camera.stopAcquisition();
                    _camera.setEventOutputEnabled(false);
                    _masterSlaveEvent!.Set();
                }
                else
                {
                    _masterSlaveEvent!.Wait();
                    _camera.stopAcquisition();
                    _masterSlaveEvent.Reset();
                }
            }
            else
            {
                _camera.stopAcquisition();
            }

            // Undoes the reference-capture switch from PreCaptureFrames, turning the sequence back
            // on and restoring the saved trigger.
            if (OnFrameCallback.IsReferenceCapture && _masterSlaveEvent != null)
            {
                _isMasterSlaveSequenceActive = true;
                Trigger = _previousTrigger;
            }
            
            // Wait for Stopped. At certain cases, existing triggers can be cancelled the instant after captures. 
            ThreadUtil.AwaitOrThrow(
                () => _camera.getAcquisitionStatus() == AcquisitionStatus.STOPPED,
                new Time.MilliSeconds(50),
                Time.FiveSeconds,
                "Failed to acquire STOPPED status");
        }
    }


    public override ZalneTiaHeader? BinaryHeader => ZalneTiaHelper.CreateHeader(_camera);


    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add("FramesToAverage", FramesToAverage);
        // Looks up the name of the lens id currently in use.
        dictionary.Add("Lens", _camera!.getLensNameFromId(_camera.getLensId()));
        dictionary.Add("SerialNumber", SerialNumber);
        double distance = 0;
        _camera.getLensWorkingDistance(ref distance);
        dictionary.Add("LensWorkDistance", distance);
        double fieldOfView = 0;
        _camera.getLensFieldOfView(ref fieldOfView);
        // Converts the field of view from radians to degrees: 0.5 rad gives about 28.65°.
        dictionary.Add("LensDegree", fieldOfView * (180 / Math.PI));
    }

    public override void AddHeaderValues(StringBuilder sb, ZalneTiaHeader header)
    {
        if (header != null)
        {
            sb.Append($"  Frameperiod = {header.frameperiod}\n");
            sb.Append($"  Number of frames = {header.numberOfFrames}\n");

            sb.Append($"  Aperture size = {header.apertureSize}\n");
            sb.Append($"  dw = {header.dw}\n");
            // Any positive calibAvailable is written as 1, anything else as 0.
            if (header.calibAvailable > 0)
                sb.Append($"  CalibAvailable = {1}\n");
            else
                sb.Append($"  CalibAvailable = {0}\n");
            sb.Append($"  Number of background = {header.numberOfBackground}\n");
            sb.Append($"  Pixelsize x = {header.pixelSizeX}\n");
            sb.Append($"  Pixelsize y = {header.pixelSizeY}\n");
            sb.Append($"  ID = {header.ID}\n");
            sb.Append($"  Serialnumber = {header.serialNumber}\n");
        }
    }

    /// <summary>
    /// The sequence applies only when the flag is set and a master has created the event.
    /// </summary>
    private bool ShouldPreformMasterSlaveSequence => _isMasterSlaveSequenceActive && _masterSlaveEvent != null;

    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            // Set first, so a second call skips all cleanup and the frame-pushing loop ends.
            _isDisposed = true;
            if (disposing)
                try
                {
                    if (_instance != null)
                        _instanceCounter--;
                    if (_camera != null)
                    {
                        // Errors while releasing or stopping are ignored, so the camera object is
                        // still disposed.
                        try
                        {
                            _camera.releaseImage();
                            _camera.stopAcquisition();
                        }
                        catch
                        {
                        }

                        _camera.Dispose();
                        _camera = null;
                    }

                    // The last disposed camera frees the shared manager and its logger callback;
                    // the next Instance call builds a new one.
                    if (_instance != null && _instanceCounter == 0)
                    {
                        _zalnetiaLoggerCallback?.Dispose();
                        _instance.Dispose();
                        _instance = null;
                    }

                    // Clearing the shared event on the master turns the sequence off for any slave
                    // still in use.
                    if (_master)
                    {
                        _masterSlaveEvent = null;
                        _isMasterSlaveSequenceActive = false;
                    }
                }
                catch
                {
                }
        }

        // Runs on every call, including repeat calls after the flag is set.
        base.Dispose(disposing);
    }
}
