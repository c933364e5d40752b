/*
 * Drives a Dorvolor camera through SpecSensorLib as a Camera. Initialize selects the device by
 * exact name, opens it with retries, optionally loads a bad pixel map and sets Warnings. Most
 * properties then read or write named features through the opened handle and throw until
 * Initialize succeeds. Pre-capture calls start acquisition into one pinned byte buffer. Frames
 * arrive either by polling in CaptureFrame or through the static native callback when
 * CameraPushesFrames is set, and both paths end in HandleFrame. Dispose stops acquisition, closes
 * the handle and unpins the buffer.
 */
using Jallavia.HardwareSDK.Device;
using Jallavia.HardwareSDK.Device.Devices.Cameras;
using Jallavia.HardwareSDK.Device.Diagnostic;
using Jallavia.HardwareSDK.Device.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;

namespace Jallavia.HardwareSDK.Dorvolor {
    public class DorvolorCamera : Camera {
        /// <summary>
        /// Static so the static DataCallback can reach a camera; the constructor overwrites it, so
        /// it always refers to the most recently constructed instance.
        /// </summary>
        private static DorvolorCamera _instance;
        
        private DataBuffer _buffer;
        private long _currentFrame;

        /// <summary>
        /// Holding the delegate in a field keeps it referenced for as long as this object lives, so
        /// the garbage collector does not reclaim it while it is registered with the native
        /// library.
        /// </summary>
        private readonly SpecSensorLib.DataCallbackFunction _dataCallback = DataCallback;
        private SpecSensorLib _lib;
        private IntPtr _handle;
        private bool _isInitialized;
        private bool _disposed;
        /// <summary>
        /// The buffer array is pinned so native calls can write into it through _bufferAddress
        /// without the garbage collector moving it.
        /// </summary>
        private GCHandle _bufferHandle;
        private int _bufferSize;
        private IntPtr _bufferAddress;
        private long _frameSize;
        private bool _shutterIsEnabled;
        private AcquisitionState _acquisitionState;

        private string _scpFile;
        private string _bpFile;
        private bool _temperature;
        private BadPixelMap _badPixelMap;

        public DorvolorCamera() {
            _instance = this;
        }

        ~DorvolorCamera() {
            Dispose(false);
        }

        #region Properties
        public override float IntegrationTime {
            get {
                CheckIfInitialized();
                // Reads are multiplied by 1000 and writes divided by 1000, so this property is
                // 1000 times the SDK value; for example, an SDK value of 0.005 reads as 5.
                return (float)(_lib.SI_GetFloat(_handle, "Camera.ExposureTime") * 1000);
            }
            set {
                CheckIfInitialized();

                _lib.SI_SetFloat(_handle, "Camera.ExposureTime", value / 1000d);
            }
        }

        public string DeviceType { get; private set; }

        public override float FrameRate {
            get {
                CheckIfInitialized();
                return (float)_lib.SI_GetFloat(_handle, "Camera.FrameRate");
            }
            set {
                CheckIfInitialized();

                // The limits are truncated to int before clamping. With a range of 1.5 to 99.9, a
                // request of 120 becomes 99 and a request of 0.5 becomes 1.
                var minFrameRate = (int)_lib.SI_GetFloatMin(_handle, "Camera.FrameRate");
                var maxFrameRate = (int)_lib.SI_GetFloatMax(_handle, "Camera.FrameRate");
                _lib.SI_SetFloat(_handle, "Camera.FrameRate", Math.Max(minFrameRate, Math.Min(maxFrameRate, value)));
            }
        }

        public override int ImageWidth {
            get {
                CheckIfInitialized();
                return (int)_lib.SI_GetInt(_handle, "Camera.Image.Width");
            }
        }

        public override int ImageHeight {
            get {
                CheckIfInitialized();
                return (int)_lib.SI_GetInt(_handle, "Camera.Image.Height");
            }
        }

        public override string Wavelengths {
            get {
                return GetCustomWavelengthOrFromCamera(GetEnumeration("Camera.WavelengthTable"));
            }
        }

        public override float MaxSignal {
            get {
                CheckIfInitialized();
                return _lib.SI_GetInt(_handle, "Camera.MaxDataNumber");
            }
        }

        public override int BinningSpectral {
            get {
                // Spectral and spatial binning are enumeration indices, not binning factors, and
                // these accessors skip the initialization check.
                return _lib.SI_GetEnumIndex(_handle, "Camera.Binning.Spectral");
            }
            set { 
                _lib.SI_SetEnumIndex(_handle, "Camera.Binning.Spectral", value);
            }
        }

        public override int BinningSpatial {
            get {
                return _lib.SI_GetEnumIndex(_handle, "Camera.Binning.Spatial");
            }
            set {
                _lib.SI_SetEnumIndex(_handle, "Camera.Binning.Spatial", value);
            }
        }

        public string Binnings {
            get {
                CheckIfInitialized();
                var sb = new System.Text.StringBuilder();
                // With spatial entries "1;2" and spectral entries "1;2;4", the result is
                // "1;2x1;2;4".
                sb.Append(GetEnumeration("Camera.Binning.Spatial"));
                sb.Append("x");
                sb.Append(GetEnumeration("Camera.Binning.Spectral"));
                return sb.ToString();
            }
        }

        public string PlaybackFile {
            get {
                CheckIfInitialized();
                return _lib.SI_GetString(_handle, "Grabber.PlaybackFile");
            }
        }
        #endregion

        public static string[] GetAvailableDevices(CommandArgs arguments) {
            List<string> devices = new List<string>();
            // Queries the system handle through the library singleton rather than an opened
            // device, so it works before Initialize. Position i in the returned array is the
            // device id that Initialize passes to SI_Open.
            var count = SpecSensorLib.Instance().SI_GetInt(SpecSensorLib.SiSystem, "DeviceCount");
            for (var i = 0; i < count; i++)
                devices.Add(SpecSensorLib.Instance().SI_GetEnumStringByIndex(SpecSensorLib.SiSystem, "DeviceName", i));
            return devices.ToArray();
        }

        private string GetEnumeration(string type) {
            var builder = new System.Text.StringBuilder();
            // Joins entries with ';' and returns the empty string when the enumeration is empty.
            var count = _lib.SI_GetEnumCount(_handle, type);
            for (var i = 0; i < count; i++) {
                if (i > 0)
                    builder.Append(';');
                builder.Append(_lib.SI_GetEnumStringByIndex(_handle, type, i));
            }
            return builder.ToString();
        }

        public override float Temperature {
            get {
                // Returns 0 when temperature reading is disabled by the Temperature option, and
                // also when the read throws.
                if (!_temperature)
                    return 0;
                CheckIfInitialized();
                try {
                    return (float)_lib.SI_GetFloat(_handle, "Camera.Temperature");
                }
                catch (Exception) {
                    return 0;
                }
            }
        }

        public override DataSize DataSize => DataSize.bits12;

        public override Interleave Interleave => Interleave.BSQ;

        public override string GetName => "Dorvolor LUMO SDK";

        public override string GetCameraType => DeviceType;

        public override bool Shutter {
            get {
                // With the shutter disabled, the camera reports an open shutter and the open and
                // close commands do nothing.
                if (!_shutterIsEnabled) {
                    return true;
                }

                CheckIfInitialized();
                return _lib.SI_GetBool(_handle, "Camera.Shutter.IsOpen");
            }
        }

        public override void OpenShutter() {
            if (!_shutterIsEnabled) {
                return;
            }

            CheckIfInitialized();
            _lib.SI_Command(_handle, "Camera.OpenShutter");
        }

        public override void CloseShutter() {
            if (!_shutterIsEnabled) {
                return;
            }

            CheckIfInitialized();
            _lib.SI_Command(_handle, "Camera.CloseShutter");
        }

        private void CheckIfInitialized() {
            if (!_isInitialized)
                throw new Exception("Camera must first be initialized");
        }

        public override void Initialize(CommandArgs arguments) {
            _lib = SpecSensorLib.Instance();

            string cameraType = arguments.GetValue("CameraType", "");
            _scpFile = arguments.GetValue("ScpFilePath", "");
            _bpFile = arguments.GetValue("BpFilePath", "");
            string playbackFile = arguments.GetValue("PlaybackFile", "");
            _shutterIsEnabled = arguments.GetValueBool("ShutterEnabled", true);
            CameraPushesFrames = arguments.GetValueBool("DataCallback", false);
            _temperature = arguments.GetValueBool("Temperature", false);
            
            var availableDevices = GetAvailableDevices(arguments);
            int deviceId = -1;
            // The match uses exact, case-sensitive string equality. An empty CameraType never
            // matches, so it always reaches the exception listing the available names.
            if (!string.IsNullOrEmpty(cameraType)) {
                for (int i = 0; i < availableDevices.Length; i++) {
                    if (availableDevices[i].Equals(cameraType)) {
                        deviceId = i;
                        break;
                    }
                }
            }
            if (deviceId == -1) {
                var message = new System.Text.StringBuilder();
                message.AppendLine("Could not find requested device.");
                message.AppendLine("Specify using CameraType=<Camera Type>.");
                message.AppendLine("Note: All spaces in the name must be removed!");
                message.AppendLine("Available choices are:");
                foreach (var device in availableDevices)
                    message.AppendLine(" - " + device);
                throw new Exception(message.ToString());
            }

            DeviceType = cameraType;
            
            // Makes up to five attempts. _isInitialized is set only after an open succeeds, so a
            // thrown failure leaves every checked property unusable.
            _handle = TryOpen(deviceId, _scpFile, playbackFile, 5);
            _isInitialized = true;

            if (_bpFile != "") {
                // Only the first frame of the raw file is used as the bad pixel map.
                _badPixelMap = new BadPixelMap(new RawFile(_bpFile).ReadFrames().First());
            }
            
            Warnings = SpecSensorHelper.CheckForVersionWarning(_lib.CurrentVersion, _lib.InstalledVersions);
        }

        /// <summary>
        /// Each attempt opens the device, sets the playback file if one was given, sets the
        /// calibration pack (even when empty) and runs Initialize. Any exception closes the handle
        /// and retries, and the final failure is rethrown. With tries of zero or less the loop is
        /// skipped and a zero handle is returned.
        /// </summary>
        private IntPtr TryOpen(int device, string scpFile, string playbackFile, int tries) {
            IntPtr handle = 0;
            int iTry;
            for (iTry = 0; iTry < tries; iTry++) {
                try {
                    handle = _lib.SI_Open(device);
                    if (!string.IsNullOrEmpty(playbackFile)) {
                        _lib.SI_SetString(handle, "Grabber.PlaybackFile", playbackFile);
                    }
                    _lib.SI_SetString(handle, "Camera.CalibrationPack", scpFile);
                    _lib.SI_Command(handle, "Initialize");
                    return handle;
                }
                catch (Exception) {
                    _lib.SI_Close(handle);
                    if (iTry == tries - 1)
                        throw;
                }
            }
            return handle;
        }

        #region Preacquisition
        private void AllocateBuffer(int bufferSize) {
            _bufferSize = bufferSize;
            try {
                // Free throws on a handle that was never allocated, as on the first call; that
                // exception is swallowed.
                _bufferHandle.Free();
            }
            catch {
                // ignored
            }

            var data = new byte[_bufferSize];
            _buffer = new DataBuffer(ref data);
            _bufferHandle = GCHandle.Alloc(_buffer.Data, GCHandleType.Pinned);
            _bufferAddress = _bufferHandle.AddrOfPinnedObject();
        }

        private void StartAcquisition() {
            long bufferSize = _lib.SI_GetInt(_handle, "Camera.Image.SizeBytes");

            // The buffer is reallocated only when none exists or the image size changed, and a
            // running acquisition is stopped before the pinned address is replaced.
            if (_buffer == null || _buffer.DataSize != bufferSize) {
                if (_acquisitionState.Equals(AcquisitionState.acquiring)) {
                    StopAcquisition();
                }

                AllocateBuffer((int)bufferSize);
            }

            _frameSize = 0;
            _currentFrame = 0;
            
            // The start command is sent only from idle or stopped. PostCaptureFrames leaves the
            // state at stopping, and in that state a later call only resets the counters and does
            // not restart acquisition.
            if (_acquisitionState.Equals(AcquisitionState.idle) ||
                _acquisitionState.Equals(AcquisitionState.stopped)) {
                if (CameraPushesFrames) {
                    _lib.SI_RegisterDataCallback(_handle, _dataCallback, new IntPtr(0));
                }

                _lib.SI_Command(_handle, "Acquisition.Start");
                _acquisitionState = AcquisitionState.acquiring;
            }
        }
        
        public override void PreCaptureWarmup() {
            StartAcquisition();
        }

        public override void PreCaptureFrames() {
            StartAcquisition();
            // The ring buffer is synced right after starting, the same command HandleFrame uses to
            // bring its lag to 0.
            _lib.SI_Command(_handle, "Acquisition.RingBuffer.Sync");
        }
        #endregion

        #region Capture

        /// <summary>
        /// Called by the native library on the static instance. It copies frameSize bytes into the
        /// shared buffer, records the frame number and forwards the frame; frames are dropped when
        /// no OnFrameCallback is set. It always returns 0.
        /// </summary>
        private static int DataCallback(IntPtr bufferAddress, long frameSize, long frameNumber, long timeout) {
            if (_instance.OnFrameCallback != null) {
                _instance._currentFrame = frameNumber;
                Marshal.Copy(bufferAddress, _instance._buffer.Data, 0, (int)frameSize);
                
                _instance.HandleFrame(_instance.OnFrameCallback, PrecisionTime.UtcTicks);
            }

            return 0;
        }
        
        public override void CaptureFrame() {
            // The native wait writes straight into the pinned buffer, with a timeout of 1000, and
            // updates _frameSize and _currentFrame through the ref parameters.
            _lib.SI_Wait(_handle, _bufferAddress, ref _frameSize, ref _currentFrame, 1000);
            
            HandleFrame(OnFrameCallback, PrecisionTime.UtcTicks);
        }

        private void HandleFrame(OnFrameCallback localOnFrameCallback, long timeStamp) {
            if (localOnFrameCallback != null) {
                var ringBufferLag = (int)_lib.SI_GetInt(_handle, "Acquisition.RingBuffer.Lag");
                // The lag is read on every frame. With MaxLag 10 and a lag of 15, the ring buffer
                // is synced, yet the callback still receives 15 for this frame; a MaxLag of 0 or
                // less disables this.
                if (MaxLag > 0 && ringBufferLag > MaxLag) {
                    Logger.Trace($"Clearing Lumo SDK ringbuffer, size {ringBufferLag} -> 0 (Max: {MaxLag})");
                    _lib.SI_Command(_handle, "Acquisition.RingBuffer.Sync");
                }
                
                // The bad pixel map is applied in place to the shared buffer before it is handed
                // on.
                _badPixelMap?.Apply(ref _buffer);
                
                // Every frame passes the same buffer object, so its contents are overwritten by
                // the next frame.
                localOnFrameCallback.OnFrame(_buffer, timeStamp, _currentFrame, ringBufferLag, 0);
            }
        }
        #endregion

        public override void PostCaptureFrames() {
            // Only marks the state; no stop command is sent here. The hardware stop happens in
            // StopAcquisition, which runs on buffer reallocation or Dispose.
            _acquisitionState = AcquisitionState.stopping;
        }

        private void StopAcquisition() {
            try {
                // Errors are swallowed so that Dispose and reallocation can continue, and the
                // state becomes stopped either way.
                _lib.SI_Command(_handle, "Acquisition.Stop");
            }
            catch {
                // ignored
            }

            _acquisitionState = AcquisitionState.stopped;
        }

        public override void AddSpecificProperties(MetaDictionary dictionary) {
            dictionary.Add("CalibrationFile", _scpFile);
            dictionary.Add("BadPixelsFile", _bpFile);
        }

        /// <summary>
        /// Later calls return at once. Clearing _isInitialized first makes the checked properties
        /// throw from here on. The steps run in order: stop, close the handle, clear the library
        /// singleton, then unpin the buffer.
        /// </summary>
        public override void Dispose(bool freeManagedObjectsAlso) {
            if (_disposed) {
                return;
            }

            _isInitialized = false;

            StopAcquisition();

            try {
                _lib.SI_Close(_handle);
            }
            catch {
                // ignored
            }

            SpecSensorLib.ClearInstance();

            try {
                // Free throws when no buffer was ever pinned; in that case the exception is
                // swallowed and _buffer is not set to null.
                _bufferHandle.Free();
                _buffer = null;
            }
            catch {
                // ignored
            }

            _disposed = true;
        }
    }
}
