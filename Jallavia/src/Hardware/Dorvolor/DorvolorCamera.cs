/*
 * Wraps a native sensor library (SpecSensorLib) as a Camera, where each setting is read or written
 * as a named feature on an opened device handle. Initialize must run first: it finds the requested
 * device by name, opens it with retries, loads the calibration pack and an optional bad-pixel map,
 * and sets the flag that CheckIfInitialized guards. Frames arrive either by polling, where
 * CaptureFrame waits on the library to fill a pinned buffer, or by push, where the library calls a
 * static callback that routes to the last constructed instance. Both paths end in HandleFrame,
 * which trims ring-buffer lag, applies the bad-pixel map and forwards the shared buffer. Dispose
 * stops acquisition, closes the handle, clears the library singleton and releases the pin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

#pragma warning disable 618

namespace Jallavia.Hardware.Dorvolor
{
    /// <summary>
    /// This class implements the communication between Jallavia and a DORVOLOR Lumo camera.
    /// </summary>
    public class DorvolorCamera : Camera
    {
        #region Fields and properties

        /// <summary>
        /// Static so the static DataCallback can reach an object; each constructor overwrites it,
        /// so pushed frames go to the most recently constructed camera.
        /// </summary>
        private static DorvolorCamera _instance;
        /// <summary>
        /// Held in a field so the delegate stays referenced, and is not collected, while native
        /// code can still call it after registration.
        /// </summary>
        private readonly SpecSensorLib.DataCallbackFunction _dataCallback = DataCallback;
        /// <summary>
        /// One buffer reused for every frame; its array is pinned through _bufferHandle, and
        /// _bufferAddress is where SI_Wait writes.
        /// </summary>
        private DataBuffer _buffer;
        /// <summary>
        /// Number of the latest frame, filled by SI_Wait or DataCallback and reset to 0 on every
        /// StartAcquisition.
        /// </summary>
        private long _currentFrame;
        private SpecSensorLib _lib;
        private IntPtr _handle;
        private bool _isInitialized;
        private bool _disposed;
        private GCHandle _bufferHandle;
        private int _bufferSize;
        private IntPtr _bufferAddress;
        private long _frameSize;
        private bool _shutterIsEnabled;
        /// <summary>
        /// StartAcquisition sends the start command only from None or Stopped, so this guards
        /// against starting twice.
        /// </summary>
        private AcquisitionState _acquisitionState = AcquisitionState.None;

        public override float IntegrationTime
        {
            set
            {
                CheckIfInitialized();
                // The value is divided by 1000 on write and multiplied by 1000 on read, e.g. 20 is
                // stored as 0.02 and read back as 20.
                _lib.SI_SetFloat(_handle, "Camera.ExposureTime", value / 1000.0);
            }

            get
            {
                CheckIfInitialized();
                return (float)(_lib.SI_GetFloat(_handle, "Camera.ExposureTime") * 1000.0);
            }
        }

        public string DeviceType { get; private set; }

        private string _scpFile;
        private string _bpFile;
        private bool _temperature;

        public override float FrameRate
        {
            set
            {
                CheckIfInitialized();
                // The limits are truncated to int before clamping, e.g. a maximum of 120.7 becomes
                // 120, so a request of 200 is set to 120.
                var min = (int)_lib.SI_GetFloatMin(_handle, "Camera.FrameRate");
                var max = (int)_lib.SI_GetFloatMax(_handle, "Camera.FrameRate");
                _lib.SI_SetFloat(_handle, "Camera.FrameRate", Math.Max(min, Math.Min(max, value)));
            }

            get
            {
                CheckIfInitialized();
                return (float)_lib.SI_GetFloat(_handle, "Camera.FrameRate");
            }
        }

        public override int ImageWidth
        {
            get
            {
                CheckIfInitialized();
                return (int)_lib.SI_GetInt(_handle, "Camera.Image.Width");
            }
        }

        public override int ImageHeight
        {
            get
            {
                CheckIfInitialized();
                return (int)_lib.SI_GetInt(_handle, "Camera.Image.Height");
            }
        }

        public override string Wavelengths
        {
            get
            {
                return GetCustomWavelengthOrFromCamera(GetEnumeration("Camera.WavelengthTable"));
            }
        }

        public override float MaxSignal
        {
            get
            {
                CheckIfInitialized();
                return _lib.SI_GetInt(_handle, "Camera.MaxDataNumber");
            }
        }

        public override int BinningSpectral
        {
            // The value is an index into the library's binning enumeration, not a binning factor.
            set { _lib.SI_SetEnumIndex(_handle, "Camera.Binning.Spectral", value); }
            get { return _lib.SI_GetEnumIndex(_handle, "Camera.Binning.Spectral"); }
        }

        public override int BinningSpatial
        {
            set { _lib.SI_SetEnumIndex(_handle, "Camera.Binning.Spatial", value); }
            get { return _lib.SI_GetEnumIndex(_handle, "Camera.Binning.Spatial"); }
        }

        public string Binnings
        {
            // Joins the spatial options, an "x", then the spectral options, e.g. "1;2" and "1;2;4"
            // give "1;2x1;2;4".
            get
            {
                CheckIfInitialized();
                var sb = new StringBuilder();
                sb.Append(GetEnumeration("Camera.Binning.Spatial"));
                sb.Append("x");
                sb.Append(GetEnumeration("Camera.Binning.Spectral"));
                return sb.ToString();
            }
        }

        public string PlaybackFile
        {
            get
            {
                CheckIfInitialized();
                return _lib.SI_GetString(_handle, "Grabber.PlaybackFile");
            }
        }

        #endregion

        #region Methods

        public DorvolorCamera(IRuntime runtime) : base(runtime)
        {
            // Makes this object the target of DataCallback.
            _instance = this;
        }

        /// <summary>
        /// Gets the names of the currently available devices to open.
        /// </summary>
        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            // Queries the system handle rather than a device handle, so this works before
            // Initialize; names keep library index order, which Initialize relies on when it
            // passes the matching position to SI_Open.
            var names = new List<string>();
            var num = SpecSensorLib.Instance().SI_GetInt(SpecSensorLib.SiSystem, "DeviceCount");
            for (var i = 0; i < num; i++)
            {
                names.Add(SpecSensorLib.Instance().SI_GetEnumStringByIndex(SpecSensorLib.SiSystem, "DeviceName", i));
            }

            return names.Select(n => new CameraTypeItem(n)).ToArray();
        }

        /// <summary>
        /// Joins every entry of an enumeration feature with ';' and no trailing separator; zero
        /// entries give an empty string.
        /// </summary>
        private string GetEnumeration(string type)
        {
            var items = new StringBuilder();
            var num = _lib.SI_GetEnumCount(_handle, type);
            for (var i = 0; i < num; i++)
            {
                if (i > 0)
                {
                    items.Append(';');
                }

                items.Append(_lib.SI_GetEnumStringByIndex(_handle, type, i));
            }

            return items.ToString();
        }

        public override float Temperature
        {
            get
            {
                // Reading is opt-in through the Temperature argument; when it is off, or when the
                // read throws, 0 is reported.
                if (!_temperature)
                {
                    return 0;
                }

                CheckIfInitialized();
                try
                {
                    return (float)_lib.SI_GetFloat(_handle, "Camera.Temperature");
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public override DataSize DataSize { get { return DataSize.UInt16; } }

        public override Interleave Interleave { get { return Interleave.BSQ; } }

        public override string GetName { get { return "Dorvolor LUMO SDK"; } }

        public override string GetCameraType { get { return DeviceType; } }

        public override bool Shutter
        {
            get
            {
                // Without shutter control the shutter reads as open, and OpenShutter and
                // CloseShutter do nothing.
                if (!_shutterIsEnabled)
                {
                    return true;
                }
                CheckIfInitialized();
                return _lib.SI_GetBool(_handle, "Camera.Shutter.IsOpen");
            }
        }

        public override void OpenShutter()
        {
            if (!_shutterIsEnabled)
            {
                return;
            }
            CheckIfInitialized();
            _lib.SI_Command(_handle, "Camera.OpenShutter");
        }

        public override void CloseShutter()
        {
            if (!_shutterIsEnabled)
            {
                return;
            }
            CheckIfInitialized();
            _lib.SI_Command(_handle, "Camera.CloseShutter");
        }

        private void CheckIfInitialized()
        {
            if (!_isInitialized)
            {
                throw new Exception("Camera must first be initialized");
            }
        }

        public override void Initialize(CommandArgs arguments)
        {
            _lib = SpecSensorLib.Instance();

            var cameraType = arguments.GetValue("CameraType", "");
            _scpFile = arguments.GetValue("ScpFilePath", "");
            _bpFile = arguments.GetValue("BpFilePath", "");
            var playbackFile = arguments.GetValue("PlaybackFile", "");
            _shutterIsEnabled = arguments.GetValueBool("ShutterEnabled", true);
            // Chooses push delivery through DataCallback over polling with CaptureFrame;
            // StartAcquisition reads it.
            CameraPushesFrames = arguments.GetValueBool("DataCallback", false);
            _temperature = arguments.GetValueBool("Temperature", false);
            var devices = GetAvailableDevices(arguments);
            var device = -1;
            // Matching is exact and case-sensitive; an empty or unmatched CameraType leaves device
            // at -1 and throws a message listing the available names.
            if (!string.IsNullOrEmpty(cameraType))
            {
                for (var i = 0; i < devices.Length; i++)
                {
                    if (devices[i].CameraType.Equals(cameraType))
                    {
                        device = i;
                        break;
                    }
                }
            }

            if (device == -1)
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Could not find requested device.");
                stringBuilder.AppendLine("Specify using CameraType=<Camera Type>.");
                stringBuilder.AppendLine("Note: All spaces in the name must be removed!");
                stringBuilder.AppendLine("Available choices are:");
                foreach (var t in devices)
                {
                    stringBuilder.AppendLine(" - " + t.CameraType);
                }

                throw new Exception(stringBuilder.ToString());
            }

            DeviceType = cameraType;
            // Up to 5 attempts are made before the last error propagates.
            _handle = TryOpen(device, _scpFile, playbackFile, 5);
            // Set only after the open succeeds, so any exception above leaves the camera
            // uninitialized.
            _isInitialized = true;

            if (_bpFile != "")
            {
                // The map is built from the first frame of the raw file; an empty path skips it
                // and HandleFrame applies nothing.
                _badPixelMap = new BadPixelMap(new RawFile(_bpFile).ReadFrames().First());
            }

            Warnings = SpecSensorHelper.CheckForVersionWarning(_lib.CurrentVersion, _lib.InstalledVersions);
        }
        
        /// <summary>
        /// Each attempt opens the device, sets an optional playback file and the calibration pack,
        /// and runs Initialize; on any failure the handle is closed and the loop retries,
        /// rethrowing only on the last attempt. The final return is reached only when tries is zero
        /// or less, giving a zero handle.
        /// </summary>
        private IntPtr TryOpen(int device, string scpFile, string playbackFile, int tries)
        {
            var handle = new IntPtr();
            for (var i = 0; i < tries; ++i)
            {
                try
                {
                    handle = _lib.SI_Open(device);
                    if (!string.IsNullOrEmpty(playbackFile))
                    {
                        _lib.SI_SetString(handle, "Grabber.PlaybackFile", playbackFile);
                    }

                    _lib.SI_SetString(handle, "Camera.CalibrationPack", scpFile);
                    _lib.SI_Command(handle, "Initialize");
                }
                catch (Exception)
                {
                    _lib.SI_Close(handle);
                    if (i == tries - 1)
                    {
                        throw;
                    }

                    continue;
                }

                return handle;
            }

            return handle;
        }

        private void AllocateBuffer(int bufferSize)
        {
            _bufferSize = bufferSize;
            try
            {
                // Freeing a GCHandle that was never allocated throws, so the first call needs this
                // catch.
                _bufferHandle.Free();
            }
            catch
            {
            }

            var data = new byte[_bufferSize];
            _buffer = new DataBuffer(ref data);
            // Pinning stops the garbage collector from moving the array while the native library
            // writes to _bufferAddress.
            _bufferHandle = GCHandle.Alloc(_buffer.Data, GCHandleType.Pinned);
            _bufferAddress = _bufferHandle.AddrOfPinnedObject();
        }

        private void StartAcquisition()
        {
            // The frame size is read on every start; the buffer is replaced only when it differs,
            // e.g. after a binning change, and a running acquisition is stopped first so the
            // library does not write into the array being swapped out.
            var size = _lib.SI_GetInt(_handle, "Camera.Image.SizeBytes");
            if (_buffer == null || _buffer.DataSize != size)
            {
                if (_acquisitionState.Equals(AcquisitionState.Active))
                {
                    StopAcquisition();
                }
                AllocateBuffer((int)size);
            }

            _frameSize = 0;
            _currentFrame = 0;

            // From Active or PostCapture the acquisition keeps running; only the counters above
            // are reset.
            if (_acquisitionState.Equals(AcquisitionState.None) || _acquisitionState.Equals(AcquisitionState.Stopped))
            {
                if (CameraPushesFrames)
                {
                    // Registration comes before the start command.
                    _lib.SI_RegisterDataCallback(_handle, _dataCallback, new IntPtr());
                }

                _lib.SI_Command(_handle, "Acquisition.Start");
                _acquisitionState = AcquisitionState.Active;
            }
        }

        public override long FrameNumber
        {
            // The assigned value is ignored; any assignment resets the library counter.
            set { _lib.SI_Command(_handle, "Acquisition.FrameCounter.Reset"); }
            get { return _lib.SI_GetInt(_handle, "Acquisition.FrameCounter"); }
        }

        public override void PreCaptureWarmup()
        {
            StartAcquisition();
        }

        public override void PreCaptureFrames()
        {
            StartAcquisition();
            // Sync clears frames queued in the ring buffer, so capture starts from current data
            // rather than a backlog.
            _lib.SI_Command(_handle, "Acquisition.RingBuffer.Sync");
        }

        /// <summary>
        /// Called by the library for each pushed frame; copies frameSize bytes into the shared
        /// buffer, which must be at least that large or Marshal.Copy throws. With no
        /// OnFrameCallback the frame is dropped, and 0 is returned either way.
        /// </summary>
        private static int DataCallback(IntPtr bufferAddress, long frameSize, long frameNumber, long timeout)
        {
            if (_instance.OnFrameCallback != null)
            {
                _instance._currentFrame = frameNumber;
                Marshal.Copy(bufferAddress, _instance._buffer.Data, 0, (int)frameSize);
                _instance.HandleFrame(_instance.OnFrameCallback, PrecisionTime.UtcTicks);
            }

            return 0;
        }

        public override void CaptureFrame()
        {
            // Blocks with a timeout of 1000 while the library fills the pinned buffer and updates
            // size and frame number through the ref arguments.
            _lib.SI_Wait(_handle, _bufferAddress, ref _frameSize, ref _currentFrame, 1000);
            HandleFrame(OnFrameCallback, PrecisionTime.UtcTicks);
        }

        private void HandleFrame(OnFrameCallback localOnFrameCallback, long timeStamp)
        {
            if (localOnFrameCallback != null)
            {
                // Lag is the ring-buffer backlog; with MaxLag 10 and lag 25 the buffer is synced,
                // yet 25 is still what gets reported to the consumer.
                var lag = (int)_lib.SI_GetInt(_handle, "Acquisition.RingBuffer.Lag");
                if (MaxLag > 0 && lag > MaxLag)
                {
                    Logger.Trace($"Clearing Lumo SDK ringbuffer, size {lag} -> 0 (Max: {MaxLag})");
                    _lib.SI_Command(_handle, "Acquisition.RingBuffer.Sync");
                }

                // The map edits the shared buffer in place before the consumer sees it.
                _badPixelMap?.Apply(ref _buffer);
                localOnFrameCallback.OnFrame(_buffer, timeStamp, _currentFrame, lag, 0f);
            }
        }

        private BadPixelMap _badPixelMap;

        public override void PostCaptureFrames()
        {
            // Only marks the state; the acquisition keeps running, so a later StartAcquisition
            // does not send the start command again.
            _acquisitionState = AcquisitionState.PostCapture;
        }

        private void StopAcquisition()
        {
            try
            {
                // Errors are swallowed so Dispose and buffer reallocation can continue.
                _lib.SI_Command(_handle, "Acquisition.Stop");
            }
            catch
            {
            }

            _acquisitionState = AcquisitionState.Stopped;
        }

        public override void AddSpecificProperties(MetaDictionary dictionary)
        {
            dictionary.Add("CalibrationFile", _scpFile);
            dictionary.Add("BadPixelsFile", _bpFile);
        }

        ~DorvolorCamera()
        {
            // Dispose ignores its flag, so finalization releases the native handle and the pin
            // just as an explicit Dispose does.
            Dispose(false);
        }

        protected override void Dispose(bool freeManagedObjectsAlso)
        {
            if (_disposed)
            {
                return;
            }

            // Cleared first so property access during or after teardown throws.
            _isInitialized = false;
            StopAcquisition();

            try
            {
                _lib.SI_Close(_handle);
            }
            catch
            {
            }
            // Clears the library instance shared through SpecSensorLib.Instance().
            SpecSensorLib.ClearInstance();

            try
            {
                // Throws when no acquisition ever allocated the buffer; the catch lets Dispose
                // still mark itself done.
                _bufferHandle.Free();
                _buffer = null;
            }
            catch
            {
            }

            _disposed = true;
        }

        #endregion
    }
}
