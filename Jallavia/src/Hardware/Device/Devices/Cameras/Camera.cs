using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.Device.Devices.Motors;


namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public abstract class Camera : IDisposable, IDevice, ICamera
    {
        /// <summary> Jallavia simulator camera name </summary>
        public const string SimulatorCameraName = "Jallavia Simulator Camera";
        
        /// <summary> PerkinElmer DeeTee High Resolution X-ray source and sensor </summary>
        public const string DeeTeeCameraName = "Detection Technology"; 

        /// <summary> ZalneTia Dorvolor LUMO software development kit </summary>
        public const string DorvolorCameraName = "Dorvolor LUMO SDK";
        
        /// <summary> ZalneTia SDK software development kit </summary>
        public const string ZalneTiaCameraName = "ZalneTia SDK"; 

        /// <summary> INNO-SPEC RedEye NIR camera with Scolex Xeva software </summary>
        public const string InnoSpecCameraName = "INNO-SPEC RedEye (Legacy)";

        /// <summary>
        /// Generic Basler USB cameras.
        /// </summary>
        public const string RgbUsbCameraName = "Rgb USB Camera";

        /// <summary>
        /// Generic cameras that has driver supplied within the 2d plugin
        /// </summary>
        public const string GenericCameraName = "Generic Camera";

        /// <summary>
        /// Generic camera interface for Basler Pylon 5.2x supported cameras.
        /// </summary>
        public const string BaslerCameraName = "Basler Pylon SDK";

        /// <summary>
        /// (May 24 2023) All true color and RGB industrial cameras. 1920x1080 and higher resolution.
        /// </summary>
        public const string UnispectralCameraName = "Unispectral Camera";

        /// <summary>
        /// INNO-SPEC RedEye NIR camera with Scolex Xeva software SDK (that supports Arrow M camera)
        /// </summary>
        public const string InnoSpecPFCamera = "INNO-SPEC RedEye";
        
        /// <summary>
        /// Resonon spectral line scan cameras based on Allied Vision Manta allied-based cameras
        /// </summary>
        public const string ResononAlliedVisionCamera = "Resonon Allied-based";
        
        /// <summary>
        /// Qtechnology rgb line scan cameras data server. Needs the XSpectrum Breeze 2D plugin installed.
        /// </summary>
        public const string QtechCameraName = "Qtechnology Camera";
        
        /// <summary>
        /// Resonon spectral line scan cameras based on Basler cameras.
        /// </summary>
        public const string ResononBaslerCamera = "Resonon Basler-based";
        /// <summary>
        /// Idms spectral line scan camera based on Spectral Engines NIRONE-SENS-640-12-C camera flavour. Needs the XSpectrum Breeze 2D plugin installed.
        /// </summary>
        public const string IdsCamera = "IDS Camera";
        /// <summary>
        /// Sony spectral line scan camera based on Spectral Engines SWIR-640 camera flavour. Needs the XSpectrum Breeze 2D plugin installed.
        /// </summary>
        public const string SonyCamera = "Sony Camera";
        /// <summary>
        /// Cubert UHD line scan imaging camera
        /// </summary>
        public const string CubertCamera = "Cubert Camera";
        /// <summary>
        /// HAIP 2D cameras
        /// </summary>
        public const string HaipCamera = "HAIP Solutions";
        /// <summary>
        /// Data Server of cameras
        /// </summary>
        public const string ServerCamera = "Jallavia Data Server";

        protected OnFrameCallback? OnFrameCallback;

        public bool ShouldStopCapture { get; set; }

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected virtual Time DefaultTimeOut => new Time.Seconds(15);

        /// <summary>
        /// Installer settings next to the program: the camera providers offered and the GPU
        /// libraries installed.
        /// </summary>
        public static string IniFilePath => Path.Combine(AppContext.BaseDirectory, "BreezeRuntime.ini");

        /// <summary>
        /// Null for a camera made outside a runtime.
        /// </summary>
        protected IRuntime? Runtime { get; }

        protected Camera(IRuntime? runtime = null)
        {
            Runtime = runtime;
        }

        public abstract float IntegrationTime { get; set; }

        public abstract float FrameRate { get; set; }

        public abstract int ImageWidth { get; }

        public abstract int ImageHeight { get; }

        public abstract string Wavelengths { get; }

        public abstract float MaxSignal { get; }

        public abstract float Temperature { get; }

        public abstract DataSize DataSize { get; }
        
        public abstract Interleave Interleave { get; }

        public abstract string GetName { get; }

        public abstract string GetCameraType { get; }

        public abstract bool Shutter { get; }

        public abstract void OpenShutter();

        public abstract void CloseShutter();

        public abstract void Initialize(CommandArgs arguments);

        public abstract void PreCaptureFrames();

        public abstract void CaptureFrame();

        public abstract void PostCaptureFrames();

        /// <summary>
        /// The base holds nothing to release; subclasses free their device and call this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// A capture is in progress exactly while a frame callback exists; Capture clears it in its
        /// finally block.
        /// </summary>
        public bool IsCapturing() => OnFrameCallback != null;

        public bool HasIgnoredFrames() => OnFrameCallback?.HasIgnoredFrames() == true;

        public virtual void ToggleIgnoreFrames()
        {
            OnFrameCallback?.ToggleIgnoreFrames();
        }

        public void StopIgnoringFrames() => ToggleIgnoreFrames();

        public int GetIgnoredFramesCount() => OnFrameCallback?.IgnoreFrameCount ?? 0;

        /// <summary>
        /// While waits are disabled, WaitUntilIgnoredFrames returns at once.
        /// </summary>
        public void DisableWaits() => _waitsDisabled = true;

        public void EnableWaits() => _waitsDisabled = false;

        public bool CameraPushesFrames { get; set; }

        public bool FlipPixels { get; set; } = false;

        public int MaxLag { get; set; }

        public virtual float MaxFrameRate => int.MaxValue;

        public string Uid { get; } = Guid.NewGuid().ToString().Substring(0, 8);

        public int FrameNumberOffset { get; set; }

        public virtual int ImageLines => 1;

        public virtual float FieldOfView { get; set; } = 100.0f;

        public virtual string SpectralROI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public virtual string SpatialROI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public virtual string AllWavelengths => Wavelengths;

        public virtual ByteOrder ByteOrder { get; }

        public virtual string FormattedCameraType => GetCameraType;

        public virtual bool Streaming { get; set; } = false;

        public virtual ZalneTiaHeader? BinaryHeader { get; set; }

        public float Offset { get; set; }

        public bool ShowLogger { get; set; } = true;

        public string DeviceName => GetType().Name;

        public virtual string SerialNo => "N/A";

        public int ShutterWaitMs { get; set; } = 300;

        public virtual int BinningSpectral { get; set; } = 1;

        public virtual int BinningSpatial { get; set; } = 1;

        public virtual void ClearBuffers()
        {
        }

        public virtual bool HasReference => true;

        public virtual bool Stable => true;

        public virtual void OnTakeWhiteReference()
        {
        }

        public virtual void OnWhiteReferenceTaken()
        {
        }

        public virtual string RgbBands { get; set; } = "";

        // This is overridden in derived classes that are not line scan cameras.
        public virtual CameraCaptureType Type => CameraCaptureType.Linescan;
        
        /// <summary>
        /// Used for x-ray cameras, it is unavoidable that line-start (baseline) is off and partially covers the
        /// image area, but that can be fixed by rendering the readout line as a baseline line onto the image.
        /// </summary>
        public int BaseLineOffset { get; set; } = 0;

        public virtual string ReadoutTime { get; } = "";
        
        public virtual string ReMatrix { get; } = "";

        public virtual int FramesToAverage { get; set; } = 1;
        
        public virtual long FrameNumber { get; set; } = 1;

        public string Warnings { get; set; } = "";

        /// <summary>
        /// Location of reflectance target mean values
        /// </summary>
        public string ReferenceTargetFile
        {
            // Setting a non-empty path loads the target values for the current Wavelengths;
            // setting null or empty keeps the previous ReflectanceTarget.
            get => _reflectanceTargetFile;
            set
            {
                _reflectanceTargetFile = value;
                if (_reflectanceTargetFile?.Length > 0)
                {
                    ReflectanceTarget = new WhiteReferenceIntensityList(_reflectanceTargetFile).GetReferenceTarget(Wavelengths);
                }
            }
        }

        public RtReferenceTarget? ReflectanceTarget { get; set; }

        /// <summary>
        /// Values are joined with ';' using invariant culture so the decimal point never depends on
        /// locale.
        /// </summary>
        public string ReferenceTargetValues => ReflectanceTarget != null ? string.Join(";", ReflectanceTarget.Values.Select(f => f.ToString(CultureInfo.InvariantCulture))) : "";
        
        public string? WavelengthFile { get; set; }

        /// <summary>
        /// Polls every 10 ms and throws after DefaultTimeOut if frames are never being ignored.
        /// </summary>
        public virtual void WaitUntilIgnoredFrames()
        {
            if (_waitsDisabled) return;
            ThreadUtil.AwaitOrThrow(HasIgnoredFrames, new Time.MilliSeconds(10), DefaultTimeOut, "Timeout waiting for camera to start capturing (" + DefaultTimeOut.Compact() + ")");
        }

        /// <summary>
        /// DO NOT SUSPEND THIS THREAD.
        /// If SuspendThread is called on georgeReader.dll then
        //  ISRecieveNextImageEx function does not return because
        //  georgeCom object is locked internally.
        //  Additonal calls to abort, raiseCommClose, Rest and SetReSynchTime also causes problems.
        /// </summary>
        public virtual void WaitWhileCapturing(CancellationToken? token = null)
        {
            // Polls every 10 ms and throws after DefaultTimeOut or when the token is cancelled.
            ThreadUtil.AwaitOrThrow(() => !IsCapturing(), new Time.MilliSeconds(10), DefaultTimeOut, "Timeout waiting for camera to stop capturing (" + DefaultTimeOut.Compact() + ")", token);
        }

        public virtual void AddSpecificProperties(MetaDictionary dictionary)
        {
        }

        /// <summary>
        /// Sends the settings a stream client needs to read the frames as one CameraProperties
        /// event, once the camera is initialized and has its id.
        /// </summary>
        public virtual void StartPublishingProperties()
        {
            Runtime?.SendEvent(System.Text.Json.JsonSerializer.Serialize(new
            {
                CameraId, DeviceName, CameraType = GetCameraType, ImageWidth, ImageHeight,
                DataSize = DataSize.ToString(), Interleave = Interleave.ToString(), ByteOrder = ByteOrder.ToString(),
                MaxSignal, FrameRate, IntegrationTime, Wavelengths
            }, PropertiesJsonOptions), "CameraProperties");
        }

        private static readonly System.Text.Json.JsonSerializerOptions PropertiesJsonOptions =
            new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

        public int SessionId { get; private set; }

        private string _customWavelength;
        private bool _waitsDisabled;
        private string _reflectanceTargetFile;

        /// <summary>
        /// Frames come either from the camera pushing them, with this thread only polling and
        /// rethrowing callback errors, or from repeated CaptureFrame calls.
        /// </summary>
        public virtual void Capture(Action<PixelLineWithTimestamp> action, int frameCount, bool ignoreFrames = false, bool isReferenceCapture = false)
        {
            // Reset first so a stop request from a previous session does not end this one
            // immediately.
            ShouldStopCapture = false;

            OnFrameCallback = new OnFrameCallback(action, frameCount, SessionId, CameraId, ignoreFrames, ShowLogger) { IsReferenceCapture = isReferenceCapture };
            try
            {
                PreCaptureFrames();

                if (CameraPushesFrames)
                {
                    while (OnFrameCallback.NotFinished && !ShouldStopCapture)
                    {
                        System.Threading.Thread.Sleep(10);
                        OnFrameCallback.ThrowIfException();
                    }
                }
                else
                {
                    while (OnFrameCallback.NotFinished && !ShouldStopCapture)
                    {
                        CaptureFrame();
                    }
                }
            }
            finally
            {
                SessionId++;
                PostCaptureFrames();
                OnFrameCallback = null;
            }
        }

        /// <summary>
        /// Sets the stop flag and blocks until the capture loop has cleared its callback.
        /// </summary>
        public virtual void StopCapture(CancellationToken? token = null)
        {
            ShouldStopCapture = true;
            WaitWhileCapturing(token ?? CancellationToken.None);
        }

        /// <summary>
        /// Capture is stopped before resources are released so the loop never touches a disposed
        /// device.
        /// </summary>
        public void Dispose()
        {
            StopCapture();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public int CameraId { get; set; }

        public virtual void PreCaptureWarmup()
        {
        }

        /// <summary>
        /// Cameras whose warmup reports progress override this; the others warm up as without it.
        /// </summary>
        public virtual void PreCaptureWarmup(IBreezeProgress progress) => PreCaptureWarmup();

        /// <summary>
        /// A wavelength file line holding one token uses that token; otherwise the second
        /// whitespace-separated column is used, and the values are joined with ';'. The result is
        /// cached after the first read.
        /// </summary>
        protected string? GetCustomWavelengthOrFromCamera(string? wavelength)
        {
            if (string.IsNullOrEmpty(WavelengthFile)) return wavelength;
            if (_customWavelength != null || !File.Exists(WavelengthFile)) return _customWavelength ?? wavelength;
            var lines = File.ReadAllLines(WavelengthFile);
            var builder = new StringBuilder();
            foreach (var line in lines)
            {
                if (line.Length == 0) continue;
                if (builder.Length > 0) builder.Append(';');
                var split = Regex.Split(line, @"\s+");
                builder.Append(split.Length == 1 ? split[0] : split[1]);
            }
            _customWavelength = builder.ToString();

            return _customWavelength ?? wavelength;
        }

        public record DataTypeSettings(bool Available = true, double Min = double.NaN, double Max = double.NaN, double Inc = double.NaN);

        /// <summary>
        /// The simulator counts as an x-ray camera only when it has a baseline offset and an image
        /// height of 2.
        /// </summary>
        public bool IsXrayCamera()
        {
            return 
              GetName switch {
                DeeTeeCameraName => true,
                SimulatorCameraName => BaseLineOffset > 0 && ImageHeight == 2,
                _ => false
              };
        }

        public virtual bool HasIGenSettings => false;

        public virtual DataTypeSettings GetDataTypeSettings(string propName) => null!;

        /// <summary>
        /// Allows five times the expected capture time with a 10 second minimum, e.g. 100 frames at
        /// 20 fps averaging 2 gives 10 s, so 50 s; ignored frames add DefaultTimeOut.
        /// </summary>
        public Time TimeOut(long frames, bool ignoreFrames = false)
        {
            var frameRate = this.FrameRate;
            var secondsToCapture = frames / frameRate * FramesToAverage;
            var timeout = new Time.Seconds((long)Math.Max(10, (secondsToCapture * 5)));

            return ignoreFrames ? timeout.Add(DefaultTimeOut) : timeout;
        }

        /// <summary>
        /// Waits up to 600 s, polling every 5 ms, until the motor has left Idle and reached
        /// startPosition.
        /// </summary>
        public void WaitForCameraToReachStartPosition(MotorDriver motor, float startPosition)
        {
            ThreadUtil.AwaitOrThrow(() => motor.State != MotorDriver.ScanState.Idle && motor.Position >= startPosition,
                new Time.MilliSeconds(5),
                new Time.Seconds(600),
                $"Timeout waiting for sample mover to reach {CameraId} camera");
        }

        /// <summary>
        /// Frame ignoring is toggled only after the motor reaches the start, so recorded frames
        /// begin at that position.
        /// </summary>
        public virtual void SynchronizeWithMotor(MotorDriver motor, float startPosition)
        {
            WaitForCameraToReachStartPosition(motor, startPosition);
            ToggleIgnoreFrames();
            Logger.Debug($"Camera ({CameraId}) start capture on motor position {DataFormat.ToString(motor.Position)}");
        }

        public override string ToString()
        {
            return base.ToString() + " (" + Uid + ")";
        }

        /// <summary>
        /// The motor of the scan in progress, null outside a scan.
        /// </summary>
        public MotorDriver? CurrentMotor { get; private set; }

        public virtual void SetMotorForScan(MotorDriver? motor)
        {
            CurrentMotor = motor;
        }


        public virtual void AddHeaderValues(StringBuilder sb, ZalneTiaHeader? binaryHeader)
        {
        }

        public virtual void SetMotorType(string type)
        {
            // Sets type of scanning type. Standard for scanning a slide, 2d for scanning a plate.
        }

        public virtual bool NormalizeMin => true;

        /// <summary>
        /// Sample value that marks pixels without data in written headers; null when the camera has
        /// none.
        /// </summary>
        public virtual int? DataIgnoreValue => null;

        /// <summary>
        /// Bad pixel indices joined by ';', empty when the camera reports none.
        /// </summary>
        public virtual string BadPixels => "";

        /// <summary>
        /// Number of frames a reference is taken from instead of the measurement setting; null
        /// keeps the setting.
        /// </summary>
        public virtual int? DarkReferenceFrameCountOverride => null;

        public virtual int? WhiteReferenceFrameCountOverride => null;

        public string? MeasurementName { get; set; }

        /// <summary>
        /// The image option the camera delivers frames with, e.g. RAW.
        /// </summary>
        public virtual string ImageOption { get; set; } = "";
    }

    public class CameraException : Exception
    {
        public CameraException(string message) : base(message)
        {
        }
    }
}
