/*
 * Wraps a camera from the zalnetia SDK as the application's Camera, and shares one static
 * CameraManager among all instances for as long as the settings folder path stays the same.
 * Instance builds or replaces that manager under a lock, and GetCameraByName picks a camera from
 * it by id. Initialize then waits until the camera is ready, initialises it, selects a lens and
 * sets frame averaging. A capture runs PreCaptureWarmup, then PreCaptureFrames, then repeated
 * CaptureFrame calls, then PostCaptureFrames. Changes to integration time, frame rate or averaging
 * all go through AdjustCaptureParameters, and Dispose frees the shared manager once the instance
 * counter reaches zero.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using zalnetia;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Logging;
using Jallavia.Breeze.Api.Util;
using Jallavia.HardwareSDK.Device;
using Jallavia.HardwareSDK.Device.Devices.Cameras;
using Jallavia.HardwareSDK.Device.Diagnostic;
using Jallavia.HardwareSDK.Device.Util;
using DataBuffer = Jallavia.HardwareSDK.Device.Devices.Cameras.DataBuffer;

namespace Jallavia.HardwareSDK.ZalneTia;

public class ZalneTiaCamera : Jallavia.HardwareSDK.Device.Devices.Cameras.Camera, IModes, ITemperatureCamera
{
    /// <summary>
    /// 100,000,000 ticks of 100 ns each is 10 seconds, the longest a cached sensor temperature is
    /// reused during capture before CaptureFrame reads it again.
    /// </summary>
    private const long TemperatureDiffTicks = 100000000;
    private static readonly object LockObject = new();
    private static readonly long EpochTicks = DateTime.UnixEpoch.Ticks;
    /// <summary>
    /// Process-wide manager shared by every camera object. It is rebuilt whenever a different
    /// settings path is requested.
    /// </summary>
    private static CameraManager? _instance;
    private static ZalneTiaLoggerCallback? _zalnetiaLoggerCallback;
    /// <summary>
    /// Incremented in each constructor and decremented in Dispose. The shared manager and logger
    /// callback are released only when it returns to zero.
    /// </summary>
    private static int _instanceCounter;
    private static string? _settingsFolderPath;

    private zalnetia.Camera? _camera;
    private int _bufferSize;
    private DataBuffer _dataBuffer = null!;
    private bool _disposed;
    private string _customRgbBands = "";
    /// <summary>
    /// Last frame number reported in the current capture. PreCaptureFrames copies it into
    /// _frameNumberOffset so that numbering continues across captures.
    /// </summary>
    private long _currentFrame;
    private long _frameNumberOffset;
    private ImageOptions _imageOption;

    ~ZalneTiaCamera()
    {
        Dispose(false);
    }

    public ZalneTiaCamera()
    {
        // The counter is static and shared by every instance, so Dispose relies on each
        // construction being balanced by exactly one disposal.
        _instanceCounter++;
    }

    public static CameraManager Instance(CommandArgs arguments)
    {
        lock (LockObject)
        {
            // An empty SetFilePath argument falls back to the default home, the same value used
            // when the argument is absent.
            var path = arguments.GetValue("SetFilePath", ZalneTiaHelper.GetZalneTiaDefaultHome());
            if (string.IsNullOrEmpty(path))
            {
                path = ZalneTiaHelper.GetZalneTiaDefaultHome();
            }
            
            // A manager is reused only for the same path. A new path disposes the old manager, and
            // any zalnetia.Camera objects obtained from it, before reading settings from the new
            // folder.
            if (_instance == null || _settingsFolderPath != path)
            {
                _instance?.Dispose();
                _settingsFolderPath = path;
                Logger.Info("ZalneTiaLibrary version: " + CameraManager.getLibraryVersion());
                Logger.Info("Set path: " + _settingsFolderPath);
                zalnetia.Logger.createInstance(false);
                _zalnetiaLoggerCallback = new ZalneTiaLoggerCallback(arguments.OnError);
                _instance = new CameraManager();
                _instance.readSettingsFromPath(_settingsFolderPath);
                try
                {
                    _instance.detectCameras(false);
                }
                catch (TargetInvocationException tie) when (tie.InnerException is SEHException)
                {
                    throw new InvalidOperationException("Runtime DLL files in conflict.", tie);
                }
            }
        }

        return _instance;
    }
    
    public static bool HasInstance => _instance != null;

    public override float IntegrationTime
    {
        get => _camera!.getIntegrationTime();
        // Adding 0.5 before the uint cast rounds a non-negative value to the nearest microsecond,
        // for example 99.6 becomes 100. The current frame rate and averaging are passed through
        // unchanged.
        set => AdjustCaptureParameters((uint)(value + 0.5), FrameRate, (ushort)(FramesToAverage));
    }

    public override float MaxFrameRate
    {
        get
        {
            double frameRate = 0;
            _camera!.getParameter("max_framerate", ref frameRate);
            return (float)frameRate;
        }
    }

    public static string[] GetAvailableDevices(CommandArgs arguments)
    {
        var list = new List<string>();
        var instance = Instance(arguments);

        for (uint i = 0; i < instance.getCount(); i++)
        {
            list.Add(instance.getCameraByIndex(i).getId());
        }

        return list.ToArray();
    }

    /// <summary>
    /// Applies integration time, frame rate and averaging as one unit, because the frame period
    /// limits the integration time. The camera is stopped if it is capturing, and the finally block
    /// restarts acquisition when IsCapturing reports true.
    /// </summary>
    protected void AdjustCaptureParameters(uint integrationTime, double frameRate, ushort averageFrames)
    {
        Logger.Debug($"adjustCaptureParameters with - integrationtime: {integrationTime}, framerate: {frameRate} average frames: {averageFrames}");
        if (IsCapturing())
        {
            _camera!.stopAcquisition();
        }

        try
        {
            var originalFramePeriodUs = _camera!.getFramePeriod();
            var maxFrameRate = MaxFrameRate;
            // Converts the rate to a period in whole microseconds, rounded. For example, 300 fps
            // gives 3333.33 + 0.5, which truncates to 3333 µs.
            var intFramePeriodUs = (uint)(1_000_000.0 / frameRate + 0.5);
            // A requested rate above the camera maximum is clamped to the period of the maximum
            // rate. For example, with a maximum of 400 fps the period becomes 2500 µs.
            if (frameRate > maxFrameRate)
            {
                if (1_000_000 % (int)maxFrameRate == 0)
                {
                    intFramePeriodUs = (uint)(1_000_000.0 / maxFrameRate);
                }
                else
                {
                    intFramePeriodUs =
                        (uint)(1_000_000.0 / maxFrameRate);
                }
            }

            // The frame period is restored only when the new period was accepted but the
            // integration time was rejected, so the camera is not left with a period paired with
            // the old integration time.
            if (_camera!.setFramePeriod(intFramePeriodUs) == ReturnCode.Success &&
                _camera!.setIntegrationTime(integrationTime) != ReturnCode.Success)
            {
                _camera!.setFramePeriod(originalFramePeriodUs); // Revert
            }

            // Adjust integration time to avoid error when period - integrationtime  < readout-time
            uint readoutTime = 200; // (in µs), conservative start, probably less
            _camera!.getParameter("readout_time", ref readoutTime);
            Logger.Debug($"readout_time: {readoutTime}");
            // The frame period must hold both integration and readout. For example, with a period
            // of 3333 µs, a readout of 200 µs and a requested integration of 3300 µs, the sum of
            // 3500 exceeds the period, so the integration time is cut to 3133.
            if (integrationTime + readoutTime > intFramePeriodUs)
            {
                Logger.Debug($"integration time exceeded max, changing to highest possible: {intFramePeriodUs - readoutTime}");
                _camera!.setIntegrationTime(intFramePeriodUs - readoutTime);
            }

            _camera!.setAverageFrames(averageFrames);
        }
        finally
        {
            if (IsCapturing())
            {
                StartAcquisition();
            }
        }
    }

    public override int FramesToAverage
    {
        get => _camera!.getAverageFrames();
        set => AdjustCaptureParameters((uint)IntegrationTime, FrameRate, (ushort)value);
    }

    public override string SpectralROI
    {
        get
        {
            // The sentinel string is returned in place of a ROI list when the camera reports no
            // spectral ROI support.
            if (!_camera!.getSpectralROISupport()) return "SPECTRAL_NOT_SUPPORTED";
            return string.Join(";", _camera!.getSpectralROI());
        }
        set
        {
            // Expects semicolon-separated integers such as "10;20;30;40". Any part that is not an
            // integer makes int.Parse throw before the camera is touched.
            var roI = new IntVector(value.Split(';').Select(int.Parse));
            if (_camera!.setSpectralROI(roI) != ReturnCode.Success) throw new ArgumentException("Could not set spectral roi");
        }
    }

    public override string SpatialROI
    {
        get
        {
            uint inOffset = 0;
            uint inSize = 0;
            var val = _camera!.getSpatialROI(ref inOffset, ref inSize);
            return val switch
            {
                ReturnCode.Success_Not_supported => "SPATIAL_NOT_SUPPORTED",
                ReturnCode.Success => $"{inOffset};{inSize}",
                _ => throw new ArgumentException("Unsupported result")
            };
        }
        // Expects "offset;size", the same format the getter returns. The return code of
        // setSpatialROI is not checked here.
        set =>
            _camera!.setSpatialROI(uint.Parse(value.Split(";")[0]), uint.Parse(value.Split(";")[1]));
    }

    public override float FrameRate
    {
        // Derives the rate from the frame period in microseconds. A period of 2000 gives 500 fps,
        // and a period of zero, or no camera, gives 0 instead of dividing by zero.
        get => _camera == null ? 0 : Math.Max((float)_camera.getFramePeriod(), 0) switch
        {
            0 => 0,
            var frameRateMicroseconds => 1_000_000f / frameRateMicroseconds
        };
        
        set
        {
            AdjustCaptureParameters(_camera!.getIntegrationTime(), value, (ushort)FramesToAverage);
            Logger.Debug($"FrameRate changed to: {FrameRate}");
        }
    }

    public override int ImageWidth => (int)_camera!.getSpatialSize();
    
    public override int ImageHeight => (int)_camera!.getSpectralSize();

    public override string Wavelengths => ZalneTiaHelper.GetWavelengthsFromVector(_camera!.getSpectralCalibrationMatrix());

    public override string AllWavelengths => ZalneTiaHelper.GetWavelengthsFromVector(_camera!.getFullSpectralCalibrationMatrix());
    
    public override float MaxSignal => _camera!.getMaxPixelValue();

    public string ImageOption => _imageOption.ToString();

    public override float Temperature
    {
        get
        {
            // Any positive test value replaces the sensor reading entirely. A value of zero or
            // below reads the real sensor.
            if (TemperatureForTest > 0)
            {
                return TemperatureForTest;
            }

            double temperature = 0;
            var result = _camera!.getSensorTemperature(ref temperature);
            if (result != ReturnCode.Success)
            {
                var errmsg = "Getting of sensor temperature returned: " + result;
                Logger.Error(errmsg);
                throw new Exception(errmsg);
            }
            return (float)temperature;
        }
    }

    public float TemperatureForTest { get; set; }

    public TemperatureTime CurrentTemperatureTime { get; set; }
    
    public float[,]? TemperatureAdjustment { get; set; }
    
    public float TemperatureDiff { get; set; }

    public override DataSize DataSize => DataSize.BIT16; 
    public override Interleave Interleave => Interleave.BIL;
    public override string GetName => "ZalneTia SDK";

    public override string? GetCameraType => _camera?.getId();

    public override string RgbBands
    {
        get
        {
            // A value set through the setter takes priority. Otherwise the R, G and B defaults are
            // read from camera parameters, and each stays 0 if no camera is set.
            if (_customRgbBands.Length > 0) return _customRgbBands;

            uint[] rgbDefaultBands = new uint[] { 0 , 0 , 0 };
            string[] rgbBandTypes = new string[] { "R", "G" , "B" };
            for (int i = 0; i < rgbDefaultBands.Length; i++)
            {
                _camera?.getParameter("default_" + rgbBandTypes[i], ref rgbDefaultBands[i]);
            }

            return $"{BandToString(rgbDefaultBands[0])};{BandToString(rgbDefaultBands[1])};{BandToString(rgbDefaultBands[2])}";
        }
        set => _customRgbBands = value;
    }

    private static string BandToString(uint band)
    {
        // Nonzero band numbers are reduced by one and 0 is kept as 0. For example, 5 becomes "4"
        // and 0 stays "0".
        return band == 0 ? "0" : $"{band - 1}";
    }

    public override string ReadoutTime
    {
        get
        {
            uint readoutTime = 0;
            _camera?.getParameter("readout_time", ref readoutTime);
            return $"{readoutTime}";
        }
    }

    public override string ReMatrix
    {
        get
        {
            var matrix = _camera!.getREMatrix();
            // Reserves eight bytes per pixel for the matrix copy, so a 640×224 image takes
            // 1,146,880 bytes before Base64 encoding.
            var bytes = new byte[ImageHeight * ImageWidth * 8];
            matrix.copyToBytes(bytes);
            return Convert.ToBase64String(bytes);
        }
    }

    public static string[] GetModes(CommandArgs arguments)
    {
        // Each mode is returned as "index#lens name", for example "1#name". SetMode needs only the
        // part before '#'. An unknown camera yields an empty list.
        var camera = GetCameraByName(in arguments);
        var lenses = (int?)camera?.getLensCount() ?? 0;
        var list = new List<string>();
        for (uint i = 0; i < lenses; i++)
        {
            list.Add($"{i}#{camera!.getLensNameFromId(i)}");
        }

        return list.ToArray();
    }

    public void SetMode(string modeId)
    {
        // Parses the lens index before '#', so both "2#name" and a bare "2", such as the "0"
        // default used by Initialize, are accepted.
        var result = _camera!.useLensId(uint.Parse(modeId.Split('#')[0]));
        if (result != ReturnCode.Success) {
            throw new ArgumentException($"Could not set Lens id: '{modeId}', code: {(int)result}, reason: {FormatReturnCode(result)}");
        }  
    }

    private static string FormatReturnCode(ReturnCode code)
    {
        // Turns a return code name into lower-case words by replacing underscores with spaces, for
        // example Success_Not_supported becomes "success not supported".
        return code.ToString().Replace("_", " ").ToLower();
    }

    public string GetMode()
    {
        return _camera!.getLensName();
    }

    public override bool Shutter => _camera!.getShutterStatus() == ShutterStatus.OPEN;

    public override void OpenShutter()
    {
        // A failure to open or close the shutter is logged as a warning, not thrown, so capture
        // code continues.
        var result = _camera!.openShutter();

        if (result != ReturnCode.Success)
        { 
            Logger.Warn("Opening of shutter returned: " + result);
        }
    }

    public override void CloseShutter()
    {
        var result = _camera!.closeShutter();

        if (result != ReturnCode.Success)
        { 
            Logger.Warn("Closing of shutter returned: " + result);
        }
    }

    public override void Initialize(CommandArgs arguments)
    {
        // When the requested id is not found, the exception message lists the ids of every camera
        // the manager detected.
        _camera = GetCameraByName(in arguments);
        if (_camera == null)
        {
            var instance = Instance(arguments);
            var wantedCamera = arguments.GetValue("CameraType", "");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Could not find requested camera:");
            sb.AppendLine(wantedCamera);
            sb.AppendLine();
            sb.AppendLine("Available cameras are:");
            sb.AppendLine();
            for (var i = 0; i < instance.getCount(); i++)
            {
                sb.AppendLine(instance.getCameraByIndex((uint)i).getId());
            }
            throw new InvalidOperationException(sb.ToString());
        }

        var bufferSize = arguments.GetValueInt("BufferSize", 1024);
        var bufferSizePreProcessing = arguments.GetValueInt("BufferSizePreProcessing", 128);
        var progressManager = arguments.ProgressManager;
        // Polls every 500 ms, showing the current temperature, until the camera reports it is
        // ready. An abort returns without initialising, which leaves the camera uninitialised.
        while (!_camera.readyForInit())
        {
            if (progressManager.IsAborted())
            {
                return;
            }
            
            progressManager.InfoText = $"Camera {_camera.getId()} is cooling down. " +
                                       $"Current temperature: {DataFormat.FormatTemperature(Temperature)}";
            ThreadUtil.Sleep(500);
        }
        
        // Buffer sizes come from the arguments, with defaults of 1024 and 128.
        _camera.init((uint)bufferSize, (uint)bufferSizePreProcessing);
        var lensId = arguments.GetValue("LensId", "0");
        Logger.Debug($"Setting lens to id '{lensId}'");
        // The lens is selected after init and before initAcquisition. FramesToAverage is then set
        // through AdjustCaptureParameters, which keeps the current integration time and frame
        // rate.
        SetMode(lensId);
        _camera.initAcquisition();
        FramesToAverage = arguments.GetValue(nameof(FramesToAverage), 1);

        var windowFov = ZalneTiaHelper.GetFieldOfView(_camera, true);
        if (windowFov > 0)
        {
            FieldOfView = (float)windowFov;
        }

        var modelId = (int)_camera.getModelId();
        // Temperature compensation is loaded only for the model ids -1 and 300, and only when the
        // model's list is non-empty.
        if (modelId is -1 or 300)
        {
            var temperatureModel = _camera.getTemperatureCompensationModel();
            if (temperatureModel != null && temperatureModel.getList().Count > 0)
            {
                var vector = temperatureModel.getList();
                TemperatureAdjustment = new float[ImageHeight, 2];
                for (var i = 0; i < TemperatureAdjustment.GetLength(0); i++)
                {
                    TemperatureAdjustment[i, 0] = (float)vector[i];
                    // The flat vector holds two blocks of ImageHeight values. For example, with a
                    // height of 3, vector[0..2] fills column 0 and vector[3..5] fills column 1.
                    TemperatureAdjustment[i, 1] = (float)vector[TemperatureAdjustment.GetLength(0) + i];
                }
                
                TemperatureDiff = arguments.GetValue(nameof(TemperatureDiff), 0.5f);
            }
        }
        
        _imageOption = GetImageOption(arguments.GetValue(nameof(ImageOption), nameof(ImageOptions.RAW_BP)));
        CameraPushesFrames = false;

        if (CameraPushesFrames)
        {
            StartAcquisition();
            Task.Run(() =>
            {
                while (!_disposed)
                {
                    // Frame rate is set in _camera
                    CaptureFrame(OnFrameCallback);
                }
            });
        }
    }

    private static ImageOptions GetImageOption(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // Returns the first enum member whose name ends with the given text. Empty text, or no
            // match, gives RAW_BP.
            foreach (ImageOptions item in System.Enum.GetValues(typeof(ImageOptions)))
            {
                if (item.ToString().EndsWith(value))
                {
                    return item;
                }
            }
        }
        return ImageOptions.RAW_BP;
    }

    /// <summary>
    /// Compares the CameraType argument with each detected id exactly. It returns null when there
    /// is no match, including when no CameraType is given and no camera has an empty id.
    /// </summary>
    private static zalnetia.Camera? GetCameraByName(in CommandArgs arguments)
    {
        var wantedCamera = arguments.GetValue("CameraType", "");
        var instance = Instance(arguments);
        for (uint i = 0; i < instance.getCount(); i++)
        {
            var candidate = instance.getCameraByIndex(i);
            if (wantedCamera == candidate.getId())
            {
                return candidate;
            }
        }
        return null;
    }
    
    public override void PreCaptureWarmup()
    {
        if (!CameraPushesFrames)
        {
            // Waits on the SDK until pre-acquisition is complete before returning.
            _camera!.preAcquisition();
            _camera.waitForPreAcquisitionComplete();
        }
    }

    public override void PreCaptureFrames()
    {
        // Carries the last frame number of the previous capture into the offset. For example, if
        // the previous run ended at frame 120, frame 1 of this run is reported as 121.
        _frameNumberOffset = _currentFrame;
        _currentFrame = 0;
        CurrentTemperatureTime = new TemperatureTime(Temperature, PrecisionTime.UtcTicks);
        var imageLength = ImageHeight * ImageWidth;
        // Two bytes per pixel for 16-bit data, so 640×224 gives 286,720 bytes. CaptureFrame needs
        // this buffer, so this method must run before it.
        _bufferSize = imageLength * sizeof(ushort);
        var data = new byte[_bufferSize];
        _dataBuffer = new DataBuffer(ref data);
        if (!CameraPushesFrames)
        {
            StartAcquisition();
        }
    }

    private void StartAcquisition()
    {
        // The timeout is three seconds plus 110 frame periods in milliseconds. For example, a
        // 10,000 µs period gives 3000 + 1100 = 4100 ms.
        var timeout = (uint)(3000 + (110 * _camera!.getFramePeriod()) / 1000d);
        var returnCode = _camera.startAcquisition(timeout);
        if (returnCode != ReturnCode.Success)
        {
            throw new Exception($"Could not start acquisition: timeout {timeout} ms, error code: {returnCode}");
        }
    }

    public override void CaptureFrame()
    {
        CaptureFrame(OnFrameCallback);
    }

    public void CaptureFrame(OnFrameCallback? callback)
    {
        ImageLineUnsignedShort imageLine = _camera!.getNextImage(_imageOption, 500);
        // Returns without calling back when there is no callback or the SDK delivered an empty
        // buffer.
        if (callback == null || imageLine.buffer.size == 0)
        {
            return;
        }
        // The host timestamp in nanoseconds is divided by 100 to get 100 ns ticks and added to the
        // Unix epoch. For example, 1,500,000,000 ns becomes 15,000,000 ticks, which is 1.5 s after
        // the epoch.
        long ticks = EpochTicks + (long)(imageLine.timestamp_host_ns / 100);
        // Every frame is copied into the same DataBuffer, so the callback receives a buffer that
        // the next frame overwrites.
        imageLine.buffer.copyToBytes(_dataBuffer.Data);
        var frameNumber = (long)imageLine.stat.frame_number + _frameNumberOffset;
        var nBehindFrames = (int)imageLine.stat.behind_frames;
        // The temperature is read again only when the frame time is more than 10 seconds past the
        // last reading. Otherwise the cached value is passed on.
        if (ticks - CurrentTemperatureTime.UtcTicks > TemperatureDiffTicks)
        {
            CurrentTemperatureTime = new TemperatureTime(Temperature, ticks);
        }

        callback.OnFrame(_dataBuffer, ticks, frameNumber, nBehindFrames, CurrentTemperatureTime.Value);
        _currentFrame = frameNumber;
    }

    public override void PostCaptureFrames()
    {
        if (!CameraPushesFrames)
        {
            _camera!.releaseImage();
            _camera.stopAcquisition();
            // Polls every 50 ms for the STOPPED status and throws if it is not reached within five
            // seconds.
            ThreadUtil.AwaitOrThrow(() => _camera.getAcquisitionStatus() == AcquisitionStatus.STOPPED,
                new Time.MilliSeconds(50), Time.FiveSeconds, "Failed to acquire STOPPED status");
        }
    }

    public override ZalneTiaHeader BinaryHeader => ZalneTiaHelper.CreateHeader(_camera!, _settingsFolderPath!);

    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add(nameof(FramesToAverage), FramesToAverage);
        dictionary.Add("Lens", _camera!.getLensNameFromId(_camera.getLensId()));
        dictionary.Add("SerialNumber", _camera.getSerialNumber());
        double focusDistance = 0;
        _camera.getLensWorkingDistance(ref focusDistance);
        dictionary.Add("LensWorkDistance", focusDistance);
        double fovRad = 0;
        _camera.getLensFieldOfView(ref fovRad);
        // Converts the lens field of view from radians to degrees. For example, 0.5 rad gives
        // about 28.65°.
        dictionary.Add("LensDegree", fovRad * (180 / Math.PI));
    }

    public override void Dispose(bool freeManagedObjectsAlso)
    {
        if (_disposed)
            return;

        try
        {
            // The counter is decremented only while a shared manager exists, and the manager and
            // logger callback are freed when the count reaches zero.
            if (_instance != null)
            {
                _instanceCounter--;
            }
            if (_camera != null)
            {
                // Stop errors are swallowed so that the camera object is still disposed and
                // cleared.
                try
                {
                    _camera.releaseImage();
                    _camera.stopAcquisition();
                }
                catch
                {
                    // Ignore errors
                }
                _camera.Dispose();
                _camera = null;
            }
            if (_instance != null && _instanceCounter == 0)
            {
                _zalnetiaLoggerCallback?.Dispose();
                _zalnetiaLoggerCallback = null;
                _instance.Dispose();
                _instance = null;
            }
        }
        catch
        {
            // ignored
        }

        // Set after the try block, so a later Dispose call returns early even if cleanup threw.
        // The capture loop started in Initialize also checks this flag to end.
        _disposed = true;
    }
    
    public record TemperatureTime(float Value, long UtcTicks);

    public class ZalneTiaLoggerCallback : LoggerCallback
    {
        private readonly Action<Exception>? _onError;
        /// <summary>
        /// Holds the last formatted message, used to drop a message identical to the one just
        /// before it.
        /// </summary>
        private string lastMessage;

        public ZalneTiaLoggerCallback(Action<Exception>? onError)
        {
            _onError = onError;
            lastMessage = "";
        }

        public override void handle(long a_secondsSinceEpoch, ulong a_milliseconds, zalnetia.Logger.zalnetia_logtype_t a_type, string a_message)
        {
            string msg;
            var timestamp = DateTimeOffset.FromUnixTimeSeconds(a_secondsSinceEpoch).AddMilliseconds(a_milliseconds);
            msg = GetMessage(a_type, a_message, timestamp.ToLocalTime());
            // The comparison uses the formatted text, so a repeat that has a timestamp appended
            // only counts as a duplicate if its timestamp is also identical.
            if (string.Equals(lastMessage, msg))
            {
                return; // Ignore duplicate messages directly after each other
            }
            lastMessage = msg;
            switch (a_type) {
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Info:
                    Logger.Info(msg);
                    break;
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Debug:
                    Logger.Debug(msg);
                    break;
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Error:
                    // SDK errors are raised as coded events when a handler exists and
                    // ShouldSendEvent allows it. Otherwise they are only written to the error log.
                    if (_onError != null && ShouldSendEvent(msg))
                    {
                        _onError(new CodedException(CodedMessage.ZalneTiaError, msg));
                    }
                    else
                    {
                        Logger.Error(msg);
                    }
                    break;
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Warning:
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Perf:
                    Logger.Warn(msg);
                    break;
            }
        }

        private static bool ShouldSendEvent(string message)
        {
            // Empty messages, messages containing "Unable to set background", and any message
            // arriving while no camera instance is counted are logged and not raised as events.
            var ignore = string.IsNullOrEmpty(message) || message.Contains("Unable to set background") ||
                         _instanceCounter == 0;
            return !ignore;
        }

        private static string GetMessage(zalnetia.Logger.zalnetia_logtype_t type, string message, DateTimeOffset timestamp)
        {
            var prefix = GetTypeName(type) + ": ";
            // Removes a leading type tag such as "ERROR: " that the SDK already put in the text,
            // so it is not duplicated.
            if (message.StartsWith(prefix))
            {
                // Strip already included prefix
                message = message[prefix.Length..];
            }
            
            // The timestamp is appended only when the message time is more than 10 ms away from
            // now, so messages that are logged immediately keep their plain text.
            if (Math.Abs((DateTime.Now - timestamp).TotalMilliseconds) > 10)
            {
                return $"{message} ({timestamp:HH:mm:ss.fff})";
            }

            return message;
        }

        private static string GetTypeName(zalnetia.Logger.zalnetia_logtype_t type)
        {
            switch (type)
            {
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Info: return "INFO";
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Debug: return "DEBUG";
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Error: return "ERROR";
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Warning: return "WARN";
                case zalnetia.Logger.zalnetia_logtype_t.zalnetia_logtype_Perf: return "PERF";
                // Unknown log types get an empty name, which makes the stripped prefix just ": ".
                default: return "";
            }
        }
    }
}
