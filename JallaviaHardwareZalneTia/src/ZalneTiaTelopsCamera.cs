/*
 * Operates an FTIR camera through the zalnetia library as a Camera that delivers frames of 32-bit
 * values. Initialize joins the shared logger callback and detects cameras from the settings file
 * on the shared camera manager. It keeps the camera whose id equals the CameraType argument and
 * takes the band count and wavelengths from its spectral calibration. CameraState, set by the
 * shutter and white-reference hooks, decides what CaptureFrame sends: zeroed dark frames, zeroed
 * calibration frames, or a measured datacube converted to an ENVI raw temp file and streamed frame
 * by frame. SetReference records four reference measurements in the order High1, High2, Low1, Low2
 * and, after the last, gives the ENVI converter a reflectance converter.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using zalnetia;
using Time = Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.ZalneTia;

public class ZalneTiaTelopsCamera : Camera
{
    private FTIRCamera? _camera;
    /// <summary>
    /// Index of the next datacube that CaptureFrame reads; PreCaptureFrames resets it to 0 and each
    /// captured cube advances it by one.
    /// </summary>
    private uint _dataCubeIndex;
    private ConvertFTIRtoENVI? _converter;

    private int _imageHeight;
    private ZalneTiaLoggerCallback? _zalnetiaLoggerCallback;
    /// <summary>
    /// Temperature read once in PreCaptureFrames and attached to every frame of that capture, so
    /// frames don't each query the camera.
    /// </summary>
    private float _temperature;
    private string _waveLengths = "";
    /// <summary>
    /// Reference measurement file per target; SetReference fills it and UpdateReflectanceMatrix
    /// reads it.
    /// </summary>
    private readonly Dictionary<ReferenceTarget, string> _referenceTargetFiles = [];
    
    public ZalneTiaTelopsCamera(IRuntime runtime) : base(runtime)
    {
    }

    public override void OpenShutter()
    {
        CameraState = StateType.Capturing;
    }

    public override void CloseShutter()
    {
        CameraState = StateType.Dark;
    }

    public StateType CameraState { get; set; }

    public static string[] GetAvailableDevices(CommandArgs arguments)
    {
        // Without a settingsFile argument no devices are listed; otherwise a temporary manager,
        // disposed on return, lists the ids of the detected cameras.
        if (!arguments.Contains("settingsFile"))
            return [];

        var names = new List<string>();
        using var manager = new FTIRCameraManager();

        manager.readCameraConfigFile(arguments.GetValueOrThrowException("settingsFile"));
        manager.detectCameras();

        for (uint i = 0; i < manager.getCameraCount(); i++) names.Add(manager.getCameraByIndex(i).getId());

        return names.ToArray();
    }

    public override int ImageWidth => (int)_camera!.getPreviewWidth();
    /// <summary>
    /// Band count from the spectral calibration; it stays 0 if the calibration is empty.
    /// </summary>
    public override int ImageHeight => _imageHeight;
    public override int? DarkReferenceFrameCountOverride => 1;

    /// <summary>
    /// Camera ids containing "LWIR" get 8 white frames, all others get 1.
    /// </summary>
    public override int? WhiteReferenceFrameCountOverride =>
        GetCameraType.Contains("LWIR") ? 8 : 1;

    public override int ImageLines => (int)_camera!.getPreviewHeight();
    public override string Wavelengths => _waveLengths;

    protected override Time DefaultTimeOut => Time.ThirtySeconds;

    public override void PostCaptureFrames()
    {
        // Cubes are cleared before recording stops, so the next capture, whose index starts at 0
        // again, reads only new cubes.
        _camera!.clearDatacubes();
        _camera.stopRecording();
    }

    public override void OnTakeWhiteReference()
    {
        CameraState = StateType.Calibrating;
        _camera!.startCalibration();
    }

    public override void OnWhiteReferenceTaken()
    {
        CameraState = StateType.Capturing;
    }

    public override void PreCaptureFrames()
    {
        // During calibration, recording was started by startCalibration, and the counters are left
        // as they are.
        if (_camera!.getState() == FTIRState.FTIR_STATE_CALIBRATION)
            return;

        _camera.startRecording();

        _dataCubeIndex = 0;
        FrameNumber = 1;
        _temperature = Temperature;
    }

    public override void PreCaptureWarmup()
    {
        // Only warns when spectrometer mode isn't reached; the capture continues regardless.
        if (!ThreadUtil.AwaitAndReturn(() => _camera!.getState() == FTIRState.FTIR_STATE_SPECTROMETER_MODE, Time.ThirtySeconds,
                new Time.MilliSeconds(200)))
            Logger.Warn("Failed to pre-capture warmup FTIR_STATE_SPECTROMETER_MODE");
    }

    public override void CaptureFrame()
    {
        if (CameraState == StateType.Dark)
        {
            // Four bytes per pixel match Data32; for example width 320 with 256 bands gives
            // 327,680 zero bytes.
            var darkData = new byte[ImageWidth * ImageHeight * 4];
            OnFrameCallback.OnFrame(new DataBuffer(ref darkData),
                PrecisionTime.UtcTicks, 1, 0, _temperature);
            return;
        }

        if (CameraState == StateType.Calibrating)
        {
            var data = new byte[ImageWidth * ImageHeight * 4];
            var dataBuffer = new DataBuffer(ref data);
            // Sends one zeroed frame per white-reference frame, each after waiting for the camera
            // to hold at least that many datacubes. The wait's result is ignored, so the frame is
            // sent even if the cube never arrives.
            for (var i = 1; i <= WhiteReferenceFrameCountOverride; i++)
            {
                var expectedCubeCount = i;
                ThreadUtil.AwaitAndReturn(() =>
                    _camera!.getDatacubeCount() >= expectedCubeCount, new Time.MilliSeconds(100), Time.FifteenSeconds);
                
                OnFrameCallback.OnFrame(dataBuffer, PrecisionTime.UtcTicks, i, 0, _temperature);
            }

            return;
        }

        if (_camera!.startMeasurement() != ReturnCode.zalnetia_node_return_OK)
            throw new CodedException(CodedMessage.ZalneTiaTelopsError, "Failed to start measurement");

        // Waits for a cube beyond those already read; a timeout aborts this frame with a
        // CodedException.
        if (!ThreadUtil.AwaitAndReturn(() => _camera.getDatacubeCount() > _dataCubeIndex, milliseconds: new Time.MilliSeconds(100),
            time: new Time.Minutes(1)))
            throw new CodedException(CodedMessage.ZalneTiaTelopsError, "Failed to wait for data cube");

        // A failed stop only warns, because the cube is already available.
        if (_camera.stopMeasurement() != ReturnCode.zalnetia_node_return_OK)
            Logger.Warn("Failed to stop measurement");

        // The returned string holds ';'-separated entries and the second one is converted; fewer
        // than two entries throws IndexOutOfRangeException.
        var dataCubePaths = _camera.getDatacube(_dataCubeIndex++);
        if (string.IsNullOrEmpty(dataCubePaths))
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,"Failed to get data cube paths");

        var partSc = dataCubePaths.Split(";")[1];

        if (!File.Exists(partSc))
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,"Failed to get sc data cube");

        // The temp file becomes the raw file that the frame iterator reads back; it and its header
        // are deleted once its frames are sent.
        var tempFile = Path.GetTempFileName();
        // Converts with the same ENVI converter that UpdateReflectanceMatrix gives a reflectance
        // converter once all four references are set.
        _converter!.open(tempFile);
        _converter.addInputFile(partSc);
        _converter.close();
        
        var fileName = tempFile;
        try
        {
            var rawHeader = RawHeader.FindByRaw(tempFile);

            foreach (RawFrame rawFrame in FrameIterator.SingleReadFramesIterator(fileName, rawHeader))
            {
                // FrameNumber keeps counting across cubes, so frames from successive CaptureFrame
                // calls are numbered consecutively.
                OnFrameCallback.OnFrame(rawFrame.PixelLine.PixelData, PrecisionTime.UtcTicks, FrameNumber++, 0, _temperature);
            }
        }
        finally
        {
            // Runs even when reading fails, removing the temp raw file and its header.
            File.Delete(tempFile);
            File.Delete(RawHeader.FindHeaderFileByRaw(tempFile));
        }
    }

    public override void Initialize(CommandArgs arguments)
    {
        // Takes one counted reference on the shared logger callback; Dispose releases it.
        _zalnetiaLoggerCallback = ZalneTiaLoggerCallback.GetLoggerCallback(null);

        var cameraManager = FTIRCameraManagerHolder.Instance.CameraManager;

        cameraManager.readCameraConfigFile(arguments.GetValueOrThrowException("settingsFile"));
        cameraManager.detectCameras();
        var cameraType = arguments.GetValueOrThrowException("CameraType");

        // The first camera whose id equals CameraType is kept; no match leaves _camera null, and
        // the check below throws ArgumentNullException.
        for (uint i = 0; i < cameraManager.getCameraCount(); i++)
            if (cameraManager.getCameraByIndex(i).getId() == cameraType)
            {
                _camera = cameraManager.getCameraByIndex(i);
                break;
            }

        ArgumentNullException.ThrowIfNull(_camera, nameof(_camera));

        SetInitialValues();
    }

    private void SetInitialValues()
    {
        // A calibration left running is stopped before the camera is used.
        if (_camera!.getState() == FTIRState.FTIR_STATE_CALIBRATION)
            _camera.stopCalibration();

        var waveLength = _camera.getFullSpectralCalibration();
        var buffer = new double[waveLength.size];
        waveLength.copyToDestination(buffer);

        if (buffer.Length != 0)
        {
            _imageHeight = buffer.Length;
            // Invariant culture keeps '.' as the decimal mark, so 1000.5 and 1001 give
            // "1000.5;1001".
            _waveLengths = string.Join(";", buffer.Select(wl => wl.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        _converter = new ConvertFTIRtoENVI();
    }

    public override float MaxSignal => 1.0f;

    public override float Temperature
    {
        get
        {
            double temperature = 0;

            // Each read queries the camera and throws on a failed call.
            var returnCode = _camera!.getTemperature(ref temperature);
            if (returnCode != ReturnCode.zalnetia_node_return_OK)
                throw new Exception($"Error getting temperature: {returnCode}");

            return (float)temperature;
        }
    }

    public override DataSize DataSize => DataSize.Data32;

    public override Interleave Interleave => Interleave.BandInterLeave;

    public override string GetName => "ZalneTia Telops";
    public override string GetCameraType => _camera?.getId() ?? "NA";

    public override bool Shutter => true;

    public override float IntegrationTime
    {
        get
        {
            double integrationTime = 0;
            var rCode = _camera!.getIntegrationTime(ref integrationTime);
            if (rCode != ReturnCode.zalnetia_node_return_OK)
                throw new CodedException(CodedMessage.ZalneTiaTelopsError, $"Error getting integration time: {rCode}");

            return (float)integrationTime;
        }
        set
        {
            var rCode = _camera!.setIntegrationTime(value);
            if (rCode != ReturnCode.zalnetia_node_return_OK)
                throw new CodedException(CodedMessage.ZalneTiaTelopsError, $"Error setting integration time: {rCode}");
        }
    }

    public void SetReference(ReferenceTarget target)
    {
        // High1 starts a new set and discards the files of an earlier set.
        if (target == ReferenceTarget.High1)
            _referenceTargetFiles.Clear();
        
        if (_camera!.startRecording() != ReturnCode.zalnetia_node_return_OK)
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,"Error starting recording");
        
        if (_camera.startMeasurement() != ReturnCode.zalnetia_node_return_OK)
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,"Error starting measurement");
        
        // Waits, throwing on timeout, until at least one datacube exists; cube 0 is then taken and
        // all cubes are cleared.
        ThreadUtil.AwaitOrThrow(()=>_camera.getDatacubeCount() != 0, new Time.MilliSeconds(1000), Time.ThirtySeconds, nameof(_camera.getDatacubeCount));
        
        if (_camera.stopMeasurement() != ReturnCode.zalnetia_node_return_OK)
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,"Error stopping measurement");
        
        if (_camera.stopRecording() != ReturnCode.zalnetia_node_return_OK)
            throw new CodedException(CodedMessage.ZalneTiaTelopsError,"Error stopping recording");
        
        var dataCubePaths = _camera.getDatacube(0);
        _camera.clearDatacubes();

        // Keeps the second ';'-separated entry, as CaptureFrame does.
        var file = dataCubePaths.Split(";")[1];

        _referenceTargetFiles[target] = file;

        // Low2 must be the last of the four, because UpdateReflectanceMatrix reads all four
        // entries and a missing one throws KeyNotFoundException.
        if (target == ReferenceTarget.Low2)
            UpdateReflectanceMatrix();
    }
    public enum ReferenceTarget
    {
        High1, High2, Low1, Low2
    }

    private void UpdateReflectanceMatrix()
    {
        using AverageFTIRtoMatrix averageFTIR = new ();
        // High1 and High2 are averaged into the high-reflectivity matrix, then the same averager
        // is cleared and reused for Low1 and Low2; a failed average is only logged.
        averageFTIR.addFile(_referenceTargetFiles[ReferenceTarget.High1]);
        averageFTIR.addFile(_referenceTargetFiles[ReferenceTarget.High2]);
        if (!averageFTIR.calculateAverage())
            Logger.Warn("Failed to calculate average high");
        
        var converter = new FTIRReflectanceConverter();
        converter.setHighReflectivityMeasurement(averageFTIR.getAverageMatrix());
        averageFTIR.clear();
        averageFTIR.addFile(_referenceTargetFiles[ReferenceTarget.Low1]);
        averageFTIR.addFile(_referenceTargetFiles[ReferenceTarget.Low2]);
        if (!averageFTIR.calculateAverage())
            Logger.Warn("Failed to calculate average low");
        
        converter.setLowReflectivityMeasurement(averageFTIR.getAverageMatrix());
        // From here on, the ENVI converter used by CaptureFrame holds the reflectance converter.
        _converter!.setReflectanceConverter(converter);
    }
    
    public override float FrameRate { get; set; }

    protected override void Dispose(bool disposing)
    {
        // Releases the camera, the converter, this instance's logger callback reference and the
        // shared camera manager holder.
        base.Dispose(disposing);
        _camera?.Dispose();
        _converter?.Dispose();
        _zalnetiaLoggerCallback?.Dispose();
        FTIRCameraManagerHolder.Instance.Dispose();
    }


}
