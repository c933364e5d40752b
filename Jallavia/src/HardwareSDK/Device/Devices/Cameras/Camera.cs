/*
 * Abstract base for camera devices that holds shared settings and runs capture sessions. Capture
 * creates an OnFrameCallback and calls PreCaptureFrames. It then either polls while the camera
 * pushes frames itself, or calls CaptureFrame in a loop. Its finally block bumps SessionId, calls
 * PostCaptureFrames and clears the callback. IsCapturing is true only while that callback is set,
 * so StopCapture, WaitWhileCapturing and Dispose all depend on Capture ending. The class also
 * overrides wavelengths from a file, derives capture timeouts and waits for a motor position
 * before frame ignoring is toggled.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Jallavia.HardwareSDK.Device.Devices.Motors;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.HardwareSDK.Device.Devices.Cameras
{
    public abstract class Camera : IDisposable, IDevice
    {
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public const string SimulatorCameraName = "Jallavia Simulator Camera";
        public const string DeeTeeCameraName = "Detection Technology";
        public const string DorvolorCameraName = "Dorvolor LUMO SDK";
        public const string ZalneTiaCameraName = "ZalneTia SDK";
        public const string InnoSpecCameraName = "INNO-SPEC RedEye (Legacy)";
        public const string RgbUsbCameraName = "Rgb USB Camera";
        public const string GenericCameraName = "Generic Camera";
        public const string BaslerCameraName = "Basler Pylon SDK";
        public const string UnispectralCameraName = "Unispectral Camera";
        public const string InnoSpecPFCamera = "INNO-SPEC RedEye";
        public const string ResononAlliedVisionCamera = "Resonon Allied-based";
        public const string QtechCameraName = "Qtechnology Camera";
        public const string ResononBaslerCamera = "Resonon Basler-based";
        public const string IdsCamera = "IDS Camera";
        public const string CubertCamera = "Cubert Camera";
        public const string HaipCamera = "HAIP Solutions";
        public const string ServerCamera = "Jallavia Data Server";
        
        /// <summary>
        /// Limit for the capture start and stop waits; TimeOut also adds it when frames are
        /// ignored.
        /// </summary>
        public static readonly Time DefaultTimeOut = new Time.Seconds(15);

        /// <summary>
        /// First 8 characters of a new GUID string, appended by ToString to tell instances apart.
        /// </summary>
        public string Uid { get; } = Guid.NewGuid().ToString()[..8];

        /// <summary>
        /// Checked by Capture between frames. StopCapture sets it, and Capture resets it to false
        /// at the start of each session.
        /// </summary>
        public bool ShouldStopCapture;


        public int CameraId { get; set; }

        public bool CameraPushesFrames { get; set; }

        public bool FlipPixels { get; set; }

        public int MaxLag { get; set; }

        public int SessionId { get; private set; }

        public virtual float FieldOfView { get; set; } = 100f;

        /// <summary>
        /// int.MaxValue as a float, so the base class reports no practical frame rate limit.
        /// </summary>
        public virtual float MaxFrameRate => int.MaxValue;

        public int FrameNumberOffset { get; set; }

        public bool ShowLogger { get; set; } = true;

        public int ShutterWaitMs { get; set; } = 300; 

        public virtual int BinningSpectral { get; set; } = 1;
        public virtual int BinningSpatial { get; set; } = 1;
        public virtual bool Stable { get; } = true;

        public virtual string RgbBands { get; set; } = "";
        public virtual string ReadoutTime { get; } = "";
        public virtual string ReMatrix { get; } = "";
        public virtual int FramesToAverage { get; set; } = 1;
        public virtual long FrameNumber { get; set; } = 1;
        public string Warnings { get; set; } = "";
        public virtual bool NormalizeMin { get; } = true;

        protected OnFrameCallback OnFrameCallback;

        public virtual int ImageLines => 1;
        /// <summary>
        /// Both ROI properties throw on get and set unless a subclass overrides them.
        /// </summary>
        public virtual string SpectralROI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public virtual string SpatialROI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        #region Spectral Properties

        #region Intensity

        public abstract float IntegrationTime { get; set; }

        public abstract float FrameRate { get; set; }

        public abstract int ImageWidth { get; }

        public abstract int ImageHeight { get; }

        private string _customWavelength;
        
        public virtual string AllWavelengths => Wavelengths;

        public abstract string Wavelengths { get; }


        public abstract float MaxSignal { get; }

        public abstract float Temperature { get; }

        public abstract DataSize DataSize { get; }

        public virtual ByteOrder ByteOrder { get; }

        public virtual string FormattedCameraType => GetCameraType;

        public virtual bool Streaming { get; set; }

        public virtual ZalneTiaHeader BinaryHeader { get; set; }

        public float Offset { get; set; }

        #endregion

        public abstract Interleave Interleave { get; }

        #endregion


        public abstract string GetName { get; }

        public string DeviceName => GetType().Name;

        public virtual string SerialNo => "N/A";

        public abstract string GetCameraType { get; }


        public abstract bool Shutter { get; }

        public abstract void OpenShutter();

        public abstract void CloseShutter();

        public virtual void ClearBuffers()
        {
        }

        public abstract void Initialize(CommandArgs arguments);

        public abstract void PreCaptureFrames();
        public abstract void CaptureFrame();

        public abstract void PostCaptureFrames();
        public abstract void Dispose(bool freeManagedObjectsAlso);

        /// <summary>
        /// Capture sets the callback at its start and nulls it in its finally block, so this is
        /// true only while a Capture call is running.
        /// </summary>
        public bool IsCapturing()
        {
            return OnFrameCallback != null;
        }
        
        public virtual bool HasReference { get; } = true;

        public virtual void OnTakeWhiteReference()
        {
        }

        public virtual void OnWhiteReferenceTaken()
        {
        }

        public virtual CameraCaptureType Type
        {
            get { return CameraCaptureType.Linescan; }
        }

        public int BaseLineOffset { get; set; }

        public bool HasIgnoredFrames()
        {
            return OnFrameCallback?.HasIgnoredFrames() ?? false;
        }

        public virtual void ToggleIgnoreFrames()
        {
            OnFrameCallback?.ToggleIgnoreFrames();
        }

        /// <summary>
        /// Passes a 10 ms interval and DefaultTimeOut (15 s) to the wait, with a timeout message
        /// about capture start.
        /// </summary>
        public virtual void WaitUntilIgnoredFrames()
        {
            ThreadUtil.AwaitOrThrow(HasIgnoredFrames, new Time.MilliSeconds(10), DefaultTimeOut, $"Timeout waiting for camera to start capturing ({DefaultTimeOut.Compact()})");
        }

        /// <summary>
        /// The wait ends once Capture's finally block has cleared the callback. The optional token
        /// is passed through.
        /// </summary>
        public virtual void WaitWhileCapturing(CancellationToken? token = null)
        {
            ThreadUtil.AwaitOrThrow(() => !IsCapturing(), new Time.MilliSeconds(10), DefaultTimeOut, $"Timeout waiting for camera to stop capturing ({DefaultTimeOut.Compact()})", token);
        }

        public virtual void AddSpecificProperties(MetaDictionary dictionary)
        {
        }

        public string ReferenceTargetFile
        {
            get
            {
                return _reflectanceTargetFile;
            }
            // A null or empty path leaves the previous ReflectanceTarget in place. The target is
            // built from Wavelengths at assignment time, so any WavelengthFile should be set
            // before this.
            set
            {
                _reflectanceTargetFile = value;
                if (_reflectanceTargetFile is { Length: > 0 })
                {
                    ReflectanceTarget = new WhiteReferenceIntensityList(_reflectanceTargetFile).GetReferenceTarget(Wavelengths);
                }
            }
        }
        private string _reflectanceTargetFile;
        public RtReferenceTarget ReflectanceTarget { get; set; }
        /// <summary>
        /// Values use the invariant culture and are joined with ';', for example "0.95;0.97". The
        /// result is empty when no target is loaded.
        /// </summary>
        public string ReferenceTargetValues => ReflectanceTarget != null ? string.Join(";", ReflectanceTarget.Values.Select(f => f.ToString(System.Globalization.CultureInfo.InvariantCulture))) : "";

        public string WavelengthFile { get; set; }

        /// <summary>
        /// Runs one session on the caller's thread and returns when the callback is finished or a
        /// stop is requested.
        /// </summary>
        public virtual void Capture(Action<PixelLineWithTimestamp> action, int frameCount, bool ignoreFrames = false)
        {
            ShouldStopCapture = false;
            OnFrameCallback = new OnFrameCallback(action, frameCount, SessionId, CameraId, ignoreFrames, ShowLogger);
            try
            {
                PreCaptureFrames();
                // When the camera pushes frames, this thread only checks the callback every 10 ms,
                // returning early on a stop request and calling ThrowIfException on each pass.
                // Otherwise it pulls each frame itself through CaptureFrame.
                if (CameraPushesFrames)
                {
                    while (OnFrameCallback.NotFinished)
                    {
                        if (ShouldStopCapture)
                        {
                            return;
                        }
                        Thread.Sleep(10);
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
                // This runs on normal end, early return and exceptions alike. The next session
                // gets a new SessionId, then PostCaptureFrames runs. Clearing the callback last is
                // what releases WaitWhileCapturing.
                SessionId += 1;
                PostCaptureFrames();
                OnFrameCallback = null;
            }
        }

        /// <summary>
        /// Sets the stop flag and blocks until Capture has returned. A null token becomes
        /// CancellationToken.None.
        /// </summary>
        public virtual void StopCapture(CancellationToken? token = null)
        {
            ShouldStopCapture = true;
            WaitWhileCapturing(token ?? CancellationToken.None);
        }

        public void Dispose()
        {
            // The capture is stopped first so Dispose(true) does not run while a session is still
            // active.
            StopCapture();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void PreCaptureWarmup()
        {
        }

        /// <summary>
        /// Without a WavelengthFile the camera value is used. The file is read once and cached, and a
        /// missing file falls back to the camera value.
        /// </summary>
        protected string GetCustomWavelengthOrFromCamera(string wavelength)
        {
            if (string.IsNullOrEmpty(WavelengthFile))
            {
                return wavelength;
            }
            
            if(_customWavelength == null)
            {
                if (File.Exists(WavelengthFile))
                {
                    var wavelengthLines = File.ReadAllLines(WavelengthFile);
                    var sb = new StringBuilder();
                    foreach (var wavelengthLine in wavelengthLines)
                    {
                        // Blank lines are skipped. Each other line is split on runs of whitespace;
                        // a single token is used as is, otherwise the second token is taken. So "1
                        // 450.5" and "450.5" both give "450.5", and " 450.5" splits into "" and
                        // "450.5" and also gives "450.5".
                        if (wavelengthLine.Length <= 0) continue;
                        if(sb.Length > 0) sb.Append(';');
                        var wavelengthParts = Regex.Split(wavelengthLine, "\\s+");
                        sb.Append(wavelengthParts.Length == 1 ? wavelengthParts[0] : wavelengthParts[1]);
                    }

                    // The result is cached even when empty, so a file of only blank lines makes
                    // later calls return "" instead of the camera value. A missing file caches
                    // nothing, so its existence is checked on every call.
                    _customWavelength = sb.ToString();
                }
            }

            return _customWavelength ?? wavelength;
        }

        public bool IsXrayCamera()
        {
            // True for the DeeTee name, or for the simulator name when BaseLineOffset is above 0
            // and ImageHeight is exactly 2; any other name gives false.
            return GetName switch
            {
                DeeTeeCameraName => true,
                SimulatorCameraName when BaseLineOffset > 0 && ImageHeight == 2 => true,
                _ => false
            };
        }

        public virtual bool HasIGenSettings => false;
        public record DataTypeSettings(bool Available = true, double Min = double.NaN, double Max = double.NaN, double Inc = double.NaN);
        /// <summary>
        /// The base returns null for every property name.
        /// </summary>
        public virtual DataTypeSettings GetDataTypeSettings(string propName)
        {
            return null;
        }

        /// <summary>
        /// Expected duration is frames / FrameRate * FramesToAverage seconds. The timeout is five
        /// times that, at least 10 s, with the fraction dropped. For 1000 frames at 100 fps
        /// averaging 2, t is 20 s and the timeout 100 s; with ignoreFrames it becomes 115 s.
        /// </summary>
        public Time TimeOut(long frames, bool ignoreFrames = false)
        {
            var fps = FrameRate;
            var t = (float)frames / fps * FramesToAverage;
            var timeOut = new Time.Seconds((long)(Math.Max(10f, t * 5)));
            return ignoreFrames ? timeOut.Add(DefaultTimeOut) : timeOut;
        }
        
        public void WaitForCameraToReachStartPosition(MotorDriver motor, float startPosition)
        {
            // Waits until the motor has left Idle and its position is at or past startPosition,
            // polling every 5 ms and failing after 60 s.
            ThreadUtil.AwaitOrThrow(() => motor.State != MotorDriver.ScanState.Idle && motor.Position >= startPosition,
                new Time.MilliSeconds(5), 
                new Time.Seconds(60), $"Timeout waiting for sample mover to reach {CameraId} camera");
        }

        public virtual void SynchronizeWithMotor(MotorDriver motor, float startPosition)
        {
            WaitForCameraToReachStartPosition(motor, startPosition);

            // The toggle happens only after the motor reaches the start position, not when capture
            // began.
            ToggleIgnoreFrames();

            Logger.Debug($"Camera ({CameraId}) start capture on motor position {Jallavia.Breeze.Api.Util.DataFormat.ToString(motor.Position, 6)}");
        }
        
        public override string ToString() => base.ToString() + " (" + Uid + ")";
    }
}
