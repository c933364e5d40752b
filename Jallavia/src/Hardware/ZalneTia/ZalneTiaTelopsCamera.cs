/*
 * Adapts a zalnetia FTIR camera to the Camera base class as a push-type, line-interleaved float
 * camera. Initialize finds the camera by ID through the shared manager in FTIRCameraManagerHolder.
 * It then waits out cooling, calibrates when the status requires it, and reads the spectral
 * calibration that fixes the image height and wavelength list. Between PreCaptureFrames and
 * PostCaptureFrames, each CaptureFrame runs one measurement, waits for one new data cube, converts
 * it to a temporary ENVI raw file and emits its lines as frames, with _dataCubeIndex tracking the
 * next cube to read. Dark and white references are synthesized from CameraState. Reflectance uses
 * four reference measurements, averaged in high and low pairs into a converter attached to the
 * ENVI conversion.
 */
using System.Globalization;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Extensions;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using static NLog.LogManager;
using Logger = NLog.Logger;
using static Jallavia.Hardware.ZalneTia.FTIRCameraManagerHolder;

namespace Jallavia.Hardware.ZalneTia;

public class ZalneTiaTelopsCamera : Camera
{
    private static readonly Logger Logger = GetCurrentClassLogger();
    /// <summary>
    /// Set only by Initialize; members such as ImageWidth, CaptureFrame and Temperature dereference
    /// it, so Initialize must run before them.
    /// </summary>
    private zalnetia.FTIRCamera _camera;
    /// <summary>
    /// Index of the next data cube CaptureFrame reads, seeded from the camera's cube count in
    /// PreCaptureFrames and incremented after each fetch; PostCaptureFrames waits until the
    /// camera's count equals it.
    /// </summary>
    private uint _dataCubeIndex;
    private zalnetia.ConvertFTIRtoENVI _converter;
    /// <summary>
    /// Number of spectral bands per frame; stays 255 only when the camera's spectral calibration is
    /// empty.
    /// </summary>
    private int _imageHeight = 255;
    private ZalneTiaLoggerCallback _zalnetiaLoggerCallback;
    private zalnetia.FTIRReflectanceConverter _reflectanceConverter;
    private string _waveLengths = "";
    /// <summary>
    /// Reference measurement paths per target, filled from arguments in SetConverter or by
    /// SetReference; UpdateReflectanceMatrix reads all four keys, so each must be present when it
    /// runs.
    /// </summary>
    private readonly Dictionary<ReferenceTarget, string> _referenceTargetFiles = new();

    public ZalneTiaTelopsCamera(IRuntime runtime) : base(runtime)
    {
    }

    /// <summary>
    /// The shutter is simulated: Measure makes CaptureFrame take real measurements, while the
    /// camera itself is not touched here.
    /// </summary>
    public override void OpenShutter()
    {
        CameraState = StateType.Measure;
    }

    /// <summary>
    /// Disabled makes CaptureFrame emit all-zero frames instead of measuring.
    /// </summary>
    public override void CloseShutter()
    {
        CameraState = StateType.Disabled;
    }

    public StateType CameraState { get; set; }

    /// <summary>
    /// Returns an empty array when no settingsFile argument is given; otherwise it lists the IDs of
    /// the detected cameras.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
    {
        if (!arguments.Contains("settingsFile"))
        {
            return [];
        }

        var devices = new List<string>();
        var settingsFile = arguments.GetValueOrThrowException("settingsFile");
        var managerExists = Instance.HasCameraManagerInstance();
        // Reuses the shared manager when one exists; otherwise a temporary manager is created and
        // disposed again below, so probing leaves no manager behind.
        var cameraManager = managerExists ? Instance.GetCameraManager(settingsFile) : new zalnetia.FTIRCameraManager();

        // Config reading and detection run only for a fresh or empty manager, and their failures
        // are only logged, so the result may simply be empty.
        if (!managerExists || cameraManager.getCameraCount() == 0)
        {
            if (!cameraManager.readCameraConfigFile(settingsFile))
            {
                Logger.Warn($"Failed to read camera config");
            }

            if (!cameraManager.detectCameras())
            {
                Logger.Warn($"Failed to detect cameras");
            }
        }

        for (uint i = 0; i < cameraManager.getCameraCount(); i++)
        {
            devices.Add(cameraManager.getCameraByIndex(i).getId());
        }

        if (!managerExists)
        {
            cameraManager.Dispose();
        }

        return devices.Select(d => new CameraTypeItem(d)).ToArray();
    }

    public override int ImageWidth => (int)_camera.getPreviewWidth();

    /// <summary>
    /// Fallback wavelengths spaced evenly from 2900 to 5200. With _imageHeight 255 the step is
    /// 2300/254 ≈ 9.055, so index 1 gives about 2909.055 and index 254 gives 5200.
    /// </summary>
    private void UpdateWavelengths()
    {
        _waveLengths = string.Join(';', Enumerable.Range(0, _imageHeight)
            .Select(i => (2900d + (2300 * i / (_imageHeight - 1d))).ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// A single dark and a single white frame are requested, and CaptureFrame produces both as
    /// constant frames.
    /// </summary>
    public override int? DarkReferenceFrameCountOverride => 1;

    public override int? WhiteReferenceFrameCountOverride => 1;

    public override int ImageHeight => _imageHeight;

    /// <summary>
    /// Lines come from the preview height and width from the preview width, while ImageHeight is
    /// the band count.
    /// </summary>
    public override int ImageLines => (int)_camera.getPreviewHeight();

    public override bool HasReference => false;

    public override CameraCaptureType Type => CameraCaptureType.Push;

    public override string Wavelengths => _waveLengths;
    protected override Time DefaultTimeOut => Time.ThirtySeconds;

    /// <summary>
    /// Runs a camera call and logs a warning with the caller, the delegate's method name and the
    /// return code when it is not RET_SUCCESS; the code is returned so callers can branch on it.
    /// </summary>
    private zalnetia.ReturnCode ExecuteAndLog(Func<zalnetia.ReturnCode> cameraAction, string context = "",
        [System.Runtime.CompilerServices.CallerMemberName]
        string caller = null)
    {
        var name = cameraAction.Method.Name;
        var result = cameraAction();

        if (result != zalnetia.ReturnCode.RET_SUCCESS)
        {
            Logger.Warn($"{caller}:'{name}' [{context}] [ID: {GetCameraType}] returned {result} ({(int)result}).");
        }

        return result;
    }

    /// <summary>
    /// Like ExecuteAndLog, but any non-success code becomes a CodedException with
    /// ZalneTiaTelopsError.
    /// </summary>
    private void ExecuteAndThrow(Func<zalnetia.ReturnCode> cameraAction, string errorMessage)
    {
        var result = cameraAction();

        if (result != zalnetia.ReturnCode.RET_SUCCESS)
        {
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                $"{errorMessage}. {cameraAction} [ID: {GetCameraType}] returned {result} ({(int)result}).");
        }
    }

    /// <summary>
    /// Stops recording, then polls every 200 ms for up to 15 s for the cube count to match
    /// _dataCubeIndex; a timeout is only logged, and the cubes are cleared either way.
    /// </summary>
    public override void PostCaptureFrames()
    {
        _camera.stopRecording();
        if (!ThreadUtil.AwaitAndReturn(() => _camera.getDatacubeCount() == _dataCubeIndex, new Time.MilliSeconds(200),
                Time.FifteenSeconds))
        {
            Logger.Warn($"Failed to wait for capture complete [ID: {GetCameraType}]");
        }

        _camera.clearDatacubes();
    }

    /// <summary>
    /// Makes CaptureFrame emit frames filled with the float 1 until OnWhiteReferenceTaken restores
    /// Measure.
    /// </summary>
    public override void OnTakeWhiteReference()
    {
        CameraState = StateType.WhiteReference;
    }

    public override void OnWhiteReferenceTaken()
    {
        CameraState = StateType.Measure;
    }

    public override void WaitUntilIgnoredFrames()
    {
    }

    /// <summary>
    /// While the spectrometer is in the SIT state, it returns without clearing cubes or starting
    /// recording, leaving _dataCubeIndex and FrameNumber unchanged.
    /// </summary>
    public override void PreCaptureFrames()
    {
        if (_camera.getState() == zalnetia.State.FTIR_STATE_SPECTROMETER_IN_SIT)
        {
            Logger.Error($"Camera calibration in progress [ID: {GetCameraType}]");
            return;
        }

        _camera.clearDatacubes();
        _camera.startRecording();
        // Read after startRecording, so the first cube this capture produces has exactly this
        // index.
        _dataCubeIndex = _camera.getDatacubeCount();
        FrameNumber = 1;
    }

    /// <summary>
    /// Unlike SetInitialValues, CALIBRATED also counts as acceptable here. It then waits up to 30
    /// s, polling each second, for spectrometer mode; a timeout is logged, while cancellation ends
    /// the wait through the progress token.
    /// </summary>
    public override void PreCaptureWarmup(IBreezeProgress progress)
    {
        var calibrationStatus = _camera.getCalibrationStatus();

        if (calibrationStatus is not (zalnetia.CalibrationStatus.CALIBRATION_STATUS_UNKNOWN
            or zalnetia.CalibrationStatus.CALIBRATION_STATUS_APPLIED
            or zalnetia.CalibrationStatus.CALIBRATION_STATUS_CALIBRATED))
        {
            PerformCalibration(progress);
        }

        if (!ThreadUtil.AwaitAndReturn(() => _camera.getState() == zalnetia.State.FTIR_STATE_SPECTROMETER_MODE,
                new Time.Seconds(1), Time.ThirtySeconds, progress.Token))
        {
            Logger.Warn($"Failed to pre-capture warmup {zalnetia.State.FTIR_STATE_SPECTROMETER_MODE} [ID: {GetCameraType}]");
        }
    }

    public override void CaptureFrame()
    {
        if (CameraState is StateType.Disabled or StateType.WhiteReference)
        {
            // Four bytes per float sample; for example, a width of 320 and 255 bands gives 326,400
            // bytes. A new array is zeroed, so the Disabled case emits zeros.
            var buffer = new byte[ImageWidth * ImageHeight * 4];
            var dataBuffer = new DataBuffer(ref buffer);

            if (CameraState == StateType.WhiteReference)
            {
                dataBuffer.Data.FillAsFloat(1);
            }

            // Synthetic frames always carry frame number 1 and skip the motor handshake below.
            OnFrameCallback.OnFrame(dataBuffer, PrecisionTime.UtcTicks, 1, 0, Temperature);
            return;
        }

        // With a motor that has not reached its position, no frame is taken and SignalMovement is
        // not called.
        if (CurrentMotor?.IsPositionReached(this, Offset) == false)
        {
            return;
        }

        ExecuteAndThrow(() => _camera.startMeasurement(), "Failed to start measurement");

        // Waits up to one minute, polling every 100 ms, for a cube beyond _dataCubeIndex; a
        // timeout throws while measurement is still running.
        if (!ThreadUtil.AwaitAndReturn(() => _camera.getDatacubeCount() > _dataCubeIndex,
                new Time.MilliSeconds(100), new Time.Minutes(1)))
        {
            throw new CodedException(CodedMessage.ZalneTiaTelopsError, $"Failed to wait for data cube [ID: {GetCameraType}]");
        }

        ExecuteAndLog(_camera.stopMeasurement);

        // Post-increment, so the next CaptureFrame waits for the following cube.
        var dataCube = _camera.getDatacube(_dataCubeIndex++);

        if (string.IsNullOrEmpty(dataCube))
        {
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                $"Failed to get data cube paths [ID: {GetCameraType}]");
        }

        // The cube string is ';'-separated, and only its second entry is converted.
        var sc = dataCube.Split(';')[1];

        if (!File.Exists(sc))
        {
            throw new CodedException(CodedMessage.ZalneTiaTelopsError, $"Failed to get sc data cube [ID: {GetCameraType}]");
        }

        // Read once, so every line from this cube carries the same temperature.
        var temperature = Temperature;
        var filePath = Path.GetTempFileName();
        try
        {
            _converter.open(filePath);
            _converter.addInputFile(sc);
            _converter.close();

            // Each raw frame from the converted file becomes one emitted frame, numbered from
            // FrameNumber upward.
            foreach (var rawFrame in FrameIterator.SingleReadFramesIterator(filePath,
                         RawHeader.FindByRaw(filePath), null, 0, true))
            {
                OnFrameCallback.OnFrame(rawFrame.PixelLine.PixelData, PrecisionTime.UtcTicks, FrameNumber++, 0,
                    temperature);
            }
        }
        finally
        {
            // The temporary file and the header found for it are deleted even when conversion or
            // frame delivery throws.
            File.Delete(filePath);
            File.Delete(RawHeader.FindHeaderFileByRaw(filePath));
        }

        // Runs only after a successful capture, letting the motor move on.
        CurrentMotor?.SignalMovement();
    }

    /// <summary>
    /// Requires settingsFile and CameraType arguments. It registers the logger callback, gets the
    /// shared manager, detects cameras if it has none, and binds the one whose ID equals
    /// CameraType.
    /// </summary>
    public override void Initialize(CommandArgs arguments)
    {
        _zalnetiaLoggerCallback = ZalneTiaLoggerCallback.GetLoggerCallback();

        var settingsFile = arguments.GetValueOrThrowException("settingsFile");
        var cameraManager = Instance.GetCameraManager(settingsFile);
        var id = arguments.GetValueOrThrowException("CameraType");

        if (cameraManager.getCameraCount() == 0)
        {
            if (!cameraManager.readCameraConfigFile(settingsFile))
            {
                Logger.Warn($"Failed to read camera config file [ID: {id}]");
            }

            if (!cameraManager.detectCameras())
            {
                Logger.Warn($"Failed to detect cameras [ID: {id}]");
            }
        }

        for (uint i = 0; i < cameraManager.getCameraCount(); i++)
        {
            if (cameraManager.getCameraByIndex(i).getId() != id)
            {
                continue;
            }

            _camera = cameraManager.getCameraByIndex(i);
            break;
        }

        if (_camera == null)
        {
            // Thrown when no detected camera matches, including when detection failed.
            throw new CodedException(CodedMessage.ZalneTiaTelopsError, $"Failed to connect to camera: {id}");
        }

        SetInitialValues(arguments);
    }

    /// <summary>
    /// Applies the distance set point, waits for cooling, calibrates if needed, loads the spectral
    /// calibration and builds the converter, in that order, since SetConverter may use reflectance
    /// data tied to this calibration.
    /// </summary>
    private void SetInitialValues(CommandArgs arguments)
    {
        var distanceSetPoint = arguments.GetValueFloat("distanceSetPoint", 190f);
        var currentDistanceSetPoint = 0d;
        ExecuteAndLog(() => _camera.getDistanceSetpoint(ref currentDistanceSetPoint));

        // Writes the set point only when it differs from the camera's by more than 0.1, defaulting
        // to 190.
        if (Math.Abs(distanceSetPoint - currentDistanceSetPoint) > 0.1f)
        {
            Logger.Info($"Setting distance set point: {distanceSetPoint:N} [ID: {GetCameraType}]");
            ExecuteAndLog(() => _camera.setDistanceSetpoint(distanceSetPoint));
        }

        _camera.setKeepDistanceSetpoint(true);

        var progress = arguments.ProgressManager;

        // The camera temperature is treated as Celsius and converted to Kelvin. The progress
        // maximum is the initial distance to the target: for example, -150 °C gives 123.15 K, and
        // with target 95 that is 28 steps.
        if (_camera.getState() == zalnetia.State.FTIR_STATE_COOLING)
        {
            var temperature = CelsiusToKelvin(Temperature);
            var targetTemperature = _camera.getId().Contains("LWIR") ? 75 : 95;
            var kelvin = temperature - targetTemperature;
            progress.SetMaximumAndReset((int)kelvin);
            progress.InfoText = $"Cooling... (current temperature {RtDataFormat.ToString(temperature)} K, target {targetTemperature} K)";

            // This loop has no timeout. It polls every 2 s until the camera reports spectrometer
            // mode or the progress is cancelled.
            while (_camera.getState() != zalnetia.State.FTIR_STATE_SPECTROMETER_MODE && !progress.Token.IsCancellationRequested)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));

                var currentTemperature = CelsiusToKelvin(Temperature);
                // Truncated to whole kelvin; a drop under 1 K gives 0 and leaves temperature
                // unchanged, so small drops add up across polls until a full step is reported.
                var step = (int)(temperature - currentTemperature);

                if (step == 0)
                {
                    continue;
                }

                // Once below the target, the progress becomes indeterminate because the remaining
                // wait is for the mode change, not cooling.
                if (currentTemperature < targetTemperature)
                {
                    progress.SetIndeterminate(true);
                    progress.InfoText = "Waiting for Spectrometer to be ready";
                    continue;
                }

                temperature = currentTemperature;
                progress.InfoText = $"Cooling... (current temperature {RtDataFormat.ToString(temperature)} K, target {targetTemperature} K)";
                progress.IncStep(step);
            }
        }

        var calibrationStatus = _camera.getCalibrationStatus();

        // Calibrates unless the status is UNKNOWN or APPLIED.
        if (calibrationStatus is not (zalnetia.CalibrationStatus.CALIBRATION_STATUS_UNKNOWN
            or zalnetia.CalibrationStatus.CALIBRATION_STATUS_APPLIED))
        {
            PerformCalibration(progress);
        }

        var calibration = _camera.getFullSpectralCalibration();
        var spectralCalibration = new double[calibration.size];
        calibration.copyToDestination(spectralCalibration);

        // The calibration length becomes the band count, and its values become the wavelength
        // list; an empty calibration falls back to UpdateWavelengths with the current height.
        if (spectralCalibration.Length != 0)
        {
            _imageHeight = spectralCalibration.Length;
            _waveLengths = string.Join(';', spectralCalibration.Select(wl => wl.ToString(CultureInfo.InvariantCulture)));
        }
        else
        {
            Logger.Warn("Spectral calibration is empty");
            UpdateWavelengths();
        }

        SetConverter(arguments);
    }

    /// <summary>
    /// Reflectivity1 to Reflectivity4 map to High1, High2, Low1 and Low2; missing or empty values
    /// are skipped. The reflectance matrix is built only when all four targets have paths,
    /// otherwise a warning is logged.
    /// </summary>
    private void SetConverter(CommandArgs args)
    {
        _converter = new zalnetia.ConvertFTIRtoENVI();
        var reflectivity1 = args.GetValue("Reflectivity1");

        if (reflectivity1 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.High1] = reflectivity1;
        }

        var reflectivity2 = args.GetValue("Reflectivity2");

        if (reflectivity2 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.High2] = reflectivity2;
        }

        var reflectivity3 = args.GetValue("Reflectivity3");

        if (reflectivity3 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.Low1] = reflectivity3;
        }

        var reflectivity4 = args.GetValue("Reflectivity4");

        if (reflectivity4 is { Length: > 0 })
        {
            _referenceTargetFiles[ReferenceTarget.Low2] = reflectivity4;
        }

        if (Enum.GetValues<ReferenceTarget>().All(_referenceTargetFiles.ContainsKey))
        {
            UpdateReflectanceMatrix();
        }
        else
        {
            Logger.Warn("Reflectivity values are not all set");
        }
    }

    private static float CelsiusToKelvin(float celsius)
    {
        return celsius + 273.15f;
    }

    /// <summary>
    /// Clears cubes and starts calibration, shows progress while the camera calibrates, then waits
    /// for spectrometer mode; cancellation through the progress token stops the calibration.
    /// </summary>
    public void PerformCalibration(IBreezeProgress progress)
    {
        Logger.Debug($"Start calibration - calibration state: {_camera.getCalibrationStatus()} [ID: {GetCameraType}]");
        var cancellationTokenSource = new CancellationTokenSource();

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _camera.clearDatacubes();
            var result = ExecuteAndLog(_camera.startCalibration);
            var updateProgress = Task.CompletedTask;

            // If the start fails, it waits up to one minute for spectrometer mode and throws if
            // the camera never gets there; otherwise it returns without calibrating.
            if (result != zalnetia.ReturnCode.RET_SUCCESS)
            {
                progress.InfoText = $"Error in calibration waiting for Spectrometer to be ready - error: {result}";
                progress.SetIndeterminate(true);

                if (!ThreadUtil.AwaitAndReturn(() => _camera.getState() == zalnetia.State.FTIR_STATE_SPECTROMETER_MODE,
                        new Time.Seconds(1), new Time.Minutes(1), progress.Token))
                {
                    throw new CodedException(CodedMessage.ZalneTiaTelopsError,
                        $"Failed to calibrate and failed to receive {zalnetia.State.FTIR_STATE_SPECTROMETER_MODE}");
                }

                return;
            }

            progress.InfoText = "Waiting for calibration to start";

            // A timeout here is only logged; updateProgress stays a completed task and the mode
            // wait below still runs.
            if (!ThreadUtil.AwaitAndReturn(() => _camera.getState() == zalnetia.State.FTIR_STATE_CALIBRATING,
                    new Time.MilliSeconds(500), Time.ThirtySeconds))
            {
                Logger.Warn($"Failed wait for camera calibration state - {_camera.getState()} [ID: {GetCameraType}]");
            }
            else
            {
                Logger.Info($"Calibration started [ID: {GetCameraType}]");
                progress.InfoText = "Calibrating";
                // Sixteen steps, advanced by the number of new data cubes seen each second.
                progress.SetMaximumAndReset(16);
                uint dataCubeCount = _camera.getDatacubeCount();
                var cancellationToken = cancellationTokenSource.Token;

                updateProgress = Task.Run(async () =>
                {
                    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

                    try
                    {
                        while (await timer.WaitForNextTickAsync(cancellationToken))
                        {
                            if (_camera.getDatacubeCount() > dataCubeCount)
                            {
                                progress.IncStep((int)(_camera.getDatacubeCount() - dataCubeCount));
                                dataCubeCount = _camera.getDatacubeCount();
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }, cancellationToken);
            }

            // Waits up to five minutes, polling each second; the token can end the wait early.
            if (!ThreadUtil.AwaitAndReturn(() => _camera.getState() == zalnetia.State.FTIR_STATE_SPECTROMETER_MODE,
                    new Time.Seconds(1), new Time.Minutes(5), progress.Token))
            {
                Logger.Warn($"Failed to wait for FTIR_STATE_SPECTROMETER_MODE after calibration [ID: {GetCameraType}]");

                // Only a cancelled wait stops calibration, then allows 10 s for spectrometer mode;
                // a plain timeout just falls through.
                if (progress.Token.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                    Logger.Debug($"Progress aborted, stop calibration [ID: {GetCameraType}]");
                    progress.InfoText = "Aborting calibration";
                    progress.SetIndeterminate(true);
                    ExecuteAndThrow(() => _camera.stopCalibration(), "Failed to stop calibration");

                    if (!ThreadUtil.AwaitAndReturn(
                            () => _camera.getState() == zalnetia.State.FTIR_STATE_SPECTROMETER_MODE,
                            new Time.Seconds(1), new Time.Seconds(10)))
                    {
                        Logger.Warn(
                            $"Failed to return to FTIR_STATE_SPECTROMETER_MODE within timeout [ID: {GetCameraType}]");
                    }
                }
            }

            // Ends the progress task and gives it one second to finish before the cubes made
            // during calibration are cleared.
            cancellationTokenSource.Cancel();
            if (!updateProgress.Wait(TimeSpan.FromSeconds(1)))
            {
                Logger.Warn($"Failed to wait for update progress task [ID: {GetCameraType}]");
            }

            sw.Stop();

            Logger.Debug(
                $"Calibration completed in {sw.Elapsed.Seconds} s - {_camera.getDatacubeCount()} [ID: {GetCameraType}]");
            _camera.clearDatacubes();
        }
        finally
        {
            cancellationTokenSource?.Dispose();
        }
    }

    public override float MaxSignal => 1;

    /// <summary>
    /// Each read queries the camera and throws on failure.
    /// </summary>
    public override float Temperature
    {
        get
        {
            var temperature = 0d;
            ExecuteAndThrow(() => _camera.getTemperature(ref temperature), "Error getting temperature");
            return (float)temperature;
        }
    }

    public override DataSize DataSize => DataSize.Float;

    public override Interleave Interleave => Interleave.Line;

    public override string GetName => "ZalneTia Telops";

    public override string GetCameraType => _camera?.getId() ?? "NA";

    public override bool Shutter => true;

    /// <summary>
    /// Stored only; the camera is not configured with it.
    /// </summary>
    public override float FrameRate { get; set; }

    /// <summary>
    /// Both directions go to the camera and throw on a failed call.
    /// </summary>
    public override float IntegrationTime
    {
        get
        {
            var integrationTime = 0d;
            ExecuteAndThrow(() => _camera.getIntegrationTime(ref integrationTime), "Error getting integration time");
            return (float)integrationTime;
        }
        set => ExecuteAndThrow(() => _camera.setIntegrationTime(value), "Error setting integration time");
    }

    public enum ReferenceTarget
    {
        High1,
        High2,
        Low1,
        Low2,
    }

    /// <summary>
    /// Measures one data cube for the given target and stores the path of its second ';'-separated
    /// entry. Expected order is High1 to Low2: High1 clears earlier paths, and Low2 rebuilds the
    /// matrix from all four.
    /// </summary>
    public string SetReference(ReferenceTarget target, CancellationToken token)
    {
        Logger.Debug($"Set reference target: {target} [ID: {GetCameraType}]");

        if (target == ReferenceTarget.High1)
        {
            _referenceTargetFiles.Clear();
        }

        PreCaptureFrames();

        ExecuteAndThrow(() => _camera.startMeasurement(), "Error starting measurement");

        // Waits for any cube, polling every second for up to 30 s; this throws on timeout or
        // cancellation.
        ThreadUtil.AwaitOrThrow(() => _camera.getDatacubeCount() != 0, new Time.MilliSeconds(1000), Time.ThirtySeconds,
            nameof(_camera.getDatacubeCount), token);

        ExecuteAndThrow(() => _camera.stopMeasurement(), "Error stopping measurement");

        var dataCube = _camera.getDatacube(0);

        PostCaptureFrames();

        var filePath = dataCube.Split(';')[1];
        var filename = _referenceTargetFiles[target] = filePath;

        if (target == ReferenceTarget.Low2)
        {
            UpdateReflectanceMatrix();
        }

        return filename;
    }

    /// <summary>
    /// Averages the two high files into the high matrix and the two low files into the low matrix;
    /// a failed average is only logged.
    /// </summary>
    private void UpdateReflectanceMatrix()
    {
        using var averageFtirMatrix = new zalnetia.AverageFTIRtoMatrix();

        averageFtirMatrix.addFile(_referenceTargetFiles[ReferenceTarget.High1]);
        averageFtirMatrix.addFile(_referenceTargetFiles[ReferenceTarget.High2]);
        if (!averageFtirMatrix.calculateAverage())
        {
            Logger.Warn($"Failed to calculate average high [ID: {GetCameraType}]");
        }

        // Disposes the previous converter before replacing it, then attaches the new one to
        // _converter, which SetConverter must already have created.
        _reflectanceConverter?.Dispose();
        _reflectanceConverter = new zalnetia.FTIRReflectanceConverter();
        _reflectanceConverter.setHighReflectivityMeasurement(averageFtirMatrix.getAverageMatrix());

        averageFtirMatrix.clear();
        averageFtirMatrix.addFile(_referenceTargetFiles[ReferenceTarget.Low1]);
        averageFtirMatrix.addFile(_referenceTargetFiles[ReferenceTarget.Low2]);

        if (!averageFtirMatrix.calculateAverage())
        {
            Logger.Warn($"Failed to calculate average low [ID: {GetCameraType}]");
        }

        _reflectanceConverter.setLowReflectivityMeasurement(averageFtirMatrix.getAverageMatrix());

        _converter.setReflectanceConverter(_reflectanceConverter);
    }

    /// <summary>
    /// Disposes the camera and converters, then the shared manager holder as well.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _camera?.Dispose();
        _converter?.Dispose();
        _reflectanceConverter?.Dispose();
        _zalnetiaLoggerCallback?.Dispose();
        Instance.Dispose();
    }
}
