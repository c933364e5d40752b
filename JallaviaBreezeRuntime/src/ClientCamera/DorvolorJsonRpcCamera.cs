/*
 * Drives a networked camera through two channels: a command client that reads and writes named
 * camera values and receives server events, and a data reader client that delivers pixel lines
 * either from a UDP multicast stream or from a memory-mapped file. Initialize discovers devices,
 * picks one and connects the command client. It then waits for the camera to report initialized
 * and temperature-stable, rejects test-image mode, opens the shutter, confirms preprocessing and
 * applies binning. Finally it starts streaming and the reader. Many getters cache values fetched
 * from the camera in nullable fields, and setters that change geometry clear the caches they
 * affect. The discovered-device list and the test server camera are static, so they are shared by
 * every instance.
 */
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;
using Jallavia.Breeze.Runtime.ClientCamera.ServerCamera;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Runtime.ClientCamera
{
    public class DorvolorJsonRpcCamera : Camera, ICameraDevice
    {
        /// <summary>
        /// Shared by all instances: GetAvailableDevicesLocally refills it and Initialize then
        /// selects from it, so a discovery in one instance replaces what another would select.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly List<DiscoveryMessage> DiscoveredDevices = new List<DiscoveryMessage>();

        private CommandClient _commandClient;
        private DataReaderClient _dataReaderClient;
        private bool _isDisposed;
        /// <summary>
        /// Created only in test or raw-data mode and shared by every instance; the simulator checks
        /// below treat null as real hardware.
        /// </summary>
        private static ServerCameraRpc20 _serverCameraRpc20;
        private OnFrameCallback.PushTask _pushTask;
        private DiscoveryMessage _device;
        /// <summary>
        /// A struct, so its default value serves as the marker that bytes-per-pixel has not been
        /// fetched yet.
        /// </summary>
        private DataSize _dataSize;

        public override float Temperature
        {
            get
            {
                // The update command is sent before every read, so each get costs two round trips
                // to the server.
                _commandClient.SendToServer(new CameraCommand("camera.temperature.update"));
                return _commandClient.GetTemperature("scb.temperature.temp3");
            }
        }
        public override Interleave Interleave { get { return Interleave.BIL; } }
        public override string GetName { get { return "Generic Camera"; } }
        public override string GetCameraType {  get { return GetXmlName(_device); } }

        private FrameRate _frameRate;
        private LineWidth _lineWidth;
        private BandCount _bandCount;
        private IntegrationTime _integrationTime;
        private string _wavelength;
        private string _spectralWindow;
        private string _spatialWindow;
        private MaxSignal _maxSignal;

        /// <summary>
        /// Setting CameraPushesFrames here makes PreCaptureFrames create a push task and
        /// PostCaptureFrames wait for it.
        /// </summary>
        public DorvolorJsonRpcCamera(IRuntime runtime) : base(runtime) { CameraPushesFrames = true; }

        private void Stop()
        {
            if (_commandClient != null)
            {
                // Streaming must be switched off before the command client is disposed, because
                // the Streaming setter sends its command through that client.
                Streaming = false;
                _commandClient.Dispose();
            }
            if (_dataReaderClient != null) { _dataReaderClient.Stop(); }
            if (_serverCameraRpc20 != null)
            {
                // Stopping the shared server camera and clearing the field lets the next discovery
                // in test mode build a fresh one through ??=.
                _serverCameraRpc20.Stop();
                _serverCameraRpc20 = null;
            }
        }

        public override bool Shutter 
        { 
            get {
                // Any state other than "Open", in any letter case, reads as closed.
                return _commandClient.GetCurrentValue("camera.shutter.state")
                    .EqualsIgnoreCase("Open"); 
            }
        }

        public override void OpenShutter() { _commandClient.SendToServer(new CameraCommand("camera.shutter.open")); }
        public override void CloseShutter() { _commandClient.SendToServer(new CameraCommand("camera.shutter.close")); }

        public override void ClearBuffers()
        {
            // Before Initialize creates a reader this does nothing.
            if (_dataReaderClient != null) { _dataReaderClient.ReSync(); }
        }

        public void ResetWindowing()
        {
            _commandClient.SendToServer(new CameraCommand("camera.windowing.reset"));
            // Windowing changes the image size, so the cached sizes, windows and wavelengths are
            // cleared.
            _bandCount = null;
            _lineWidth = null;
            _spectralWindow = null;
            _spatialWindow = null;
            _wavelength = null;
        }

        public override void OnTakeWhiteReference()
        {
            // Forwarded only to the simulator camera; with a real device (no test server) nothing
            // is sent.
            if (_serverCameraRpc20 != null && HasReference)
            {
                _serverCameraRpc20.Camera.OnTakeWhiteReference();
            }
        }

        public override void OnWhiteReferenceTaken()
        {
            if (_serverCameraRpc20 != null && HasReference)
            {
                _serverCameraRpc20.Camera.OnWhiteReferenceTaken();
            }
        }

        public StateType State
        {
            // Casts the server's camera to SimulatorCamera; with no test server the default
            // StateType is returned and setting it is ignored.
            get { return ((SimulatorCamera)_serverCameraRpc20?.Camera)?.State ?? default; }
            set { if (_serverCameraRpc20 != null) { ((SimulatorCamera)_serverCameraRpc20.Camera).State = value; } }
        }

        /// <summary>
        /// Real hardware always reports a reference; only the simulator can report none.
        /// </summary>
        public override bool HasReference { get { return _serverCameraRpc20 == null || ((SimulatorCamera)_serverCameraRpc20.Camera).HasReference; } }

        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            // The runtime is null here, so in test mode a simulator created through this path gets
            // no runtime.
            return GetAvailableDevicesLocally(arguments, null);
        }

        private static CameraTypeItem[] GetAvailableDevicesLocally(CommandArgs arguments, IRuntime runtime)
        {
            // Test mode is selected when either argument is non-empty; the server camera is built
            // only if none exists, so repeated discovery reuses it.
            if (!string.IsNullOrEmpty(arguments.GetValue("UseServerCameraForTest")) || !string.IsNullOrEmpty(arguments.GetValue("RawDataFilePath")))
            {
                DiscoveredDevices.Clear();
                    _serverCameraRpc20 ??= new ServerCameraRpc20(arguments, new SimulatorCamera(runtime), "[1,2,4,8]", "[1,2,4,8]", "127.0.0.1", "127.0.0.1");
            }
            // The list is rebuilt on every call, and CameraDiscovery.Start yields one message or
            // null, so at most one device is added per call; a device whose Id is already listed
            // is skipped.
            DiscoveredDevices.Clear();
            using (var cameraDiscovery = new CameraDiscovery())
            {
                var discovered = cameraDiscovery.Start();
                if ((null != discovered) && !DiscoveredDevices.Any(elem => elem.Id.Equals(discovered.Id)) )
                {
                    DiscoveredDevices.Add(discovered);
                }
            }

            // Devices are exposed by normalized name; when nothing is discovered the array is
            // empty.
            return DiscoveredDevices.Select(GetXmlName).Select(c => new CameraTypeItem(c)).ToArray();
        }

        private static string GetXmlName(DiscoveryMessage message)
        {
            return GetXmlName(message.System.Name);
        }

        /// <summary>
        /// Cuts the name at the first '#' and removes all spaces, so "Cam X #12" becomes "Cam X "
        /// and then "CamX"; CameraType arguments must use this normalized form to match.
        /// </summary>
        private static string GetXmlName(string name)
        {
            var hashIndex = name.IndexOf("#", StringComparison.Ordinal);
            if (hashIndex >= 0)
            {
                name = name.Substring(0, hashIndex);
            }
            return name.Replace(" ", "");
        }

        public override void Initialize(CommandArgs arguments)
        {
            // Discovery runs again with this camera's runtime, and an empty result aborts
            // initialization with a coded camera error.
            if (0 == (GetAvailableDevicesLocally(arguments, Runtime).Length))
            {
                throw new CodedException(CodedMessage.CameraErrorCode, "No camera discovered!");
            }
            var cameraType = arguments.GetValue("CameraType", "");
            // When no normalized name equals CameraType, the first discovered device is used.
            DiscoveryMessage device = DiscoveredDevices.FirstOrDefault(discoveryMessage => GetXmlName(discoveryMessage).Equals(cameraType)) ?? DiscoveredDevices[0];
            if (null != device)
            {
                var preProcessingEnabled = false;
                _device = device;
                // Only the first RPC address is used. The callback runs for every server event and
                // is the only place that can confirm preprocessing was enabled.
                _commandClient = new CommandClient(
                    device.Services.Rpc.Addresses[0],
                    device.Services.Rpc.Port,
                    cameraMethod =>
                    {
                        if (cameraMethod.Method.Equals("valueChanged"))
                        {
                            Logger.Trace($"Value changed: {cameraMethod}");
                            // preProcessingEnabled is a local captured by this lambda and polled
                            // further down, so the event callback and the wait below share it.
                            if (cameraMethod.Params.Contains("preprocessing.enabled") && cameraMethod.Params.Contains(true))
                            {
                                preProcessingEnabled = true;
                            }
                        }
                        else if (cameraMethod.Method.Equals("valueNotChanged"))
                        {
                            Logger.Trace($"Value not changed received: {cameraMethod}");
                        }
                        else if (cameraMethod.Method.Equals("commandExecuted"))
                        {
                        }
                        else if (cameraMethod.Method.Equals("errorOccurred"))
                        {
                            // Camera errors go to the caller's OnError handler when one is given;
                            // otherwise they are only logged and initialization continues.
                            if (arguments.OnError != null) { arguments.OnError?.Invoke(new CodedException(CodedMessage.CameraErrorCode, cameraMethod.ToString())); } else { Logger.Error($"Camera error event: {cameraMethod}"); }
                        }
                        else 
                        {
                            Logger.Trace($"Unknown camera event: {cameraMethod}");
                        }
                    });

                // TimeOut (default 5 s) is the fallback for each specific timeout that is not set
                // on its own.
                var timeoutSec = arguments.GetSec("TimeOut", 5);
                var initializeTimeOutSec = arguments.GetSec("InitializeTimeOut", timeoutSec);

                // Polls every 100 ms and throws with the message once the timeout passes.
                ThreadUtil.AwaitOrThrow(() => Initialized,
                    new Time.MilliSeconds(100),
                    initializeTimeOutSec,
                    $"Timeout ({initializeTimeOutSec.Compact()}) waiting for camera to be initialized");

                Runtime.SendEvent("CameraIsInitialized", "InitializationEvent", 6001, true);

                var stableTimeoutSec = arguments.GetSec("StableTimeOut", timeoutSec);
                ThreadUtil.AwaitOrThrow(() => Stable,
                    new Time.MilliSeconds(100),
                    stableTimeoutSec,
                    $"Timeout ({stableTimeoutSec.Compact()}) waiting for camera to be stable");

                Runtime.SendEvent("CameraIsStable", "InitializationEvent", 6001, true);

                // Checked only after the camera is stable; test-image mode aborts initialization.
                if (IsTestImage)
                {
                    throw new CodedException(CodedMessage.CameraErrorCode, "Camera is set to test image, needs to be false");
                }
                Runtime.SendEvent("CameraTestImageOk", "InitializationEvent", 6001, true);

                OpenShutter();

                // If preprocessing is already on, setting it would not change anything, so no
                // valueChanged event would ever set the flag; the flag is set directly instead to
                // avoid a certain timeout.
                if (!PreProcessing) { PreProcessing = true; } else { preProcessingEnabled = true; }
                var preprocessingTimeOutSec = arguments.GetSec("PreprocessingTimeOut", timeoutSec);
                ThreadUtil.AwaitOrThrow(() => preProcessingEnabled, preprocessingTimeOutSec,
                    $"Timeout ({preprocessingTimeOutSec.Compact()}) waiting for preProcessing to be enabled");

                PreProcessingBatchFrames = 1;
                ProcessingBatchFrames = 1;

                // Each binning setter validates the value against the camera's allowed list and
                // clears the size, window and wavelength caches.
                BinningSpatial = arguments.GetValueInt("BinningSpatial", 1);
                BinningSpectral = arguments.GetValueInt("BinningSpectral", 1);
                Streaming = true;

                // Runs after binning is applied, because the binning setters clear the wavelength
                // and window caches that this refills.
                CacheVariablesForPerformanceLaterInApplication();

                // Bytes per frame come from width × height × the integer value of DataSize; for
                // example, if DataSize casts to 2, a 1024 × 224 image gives 458,752 bytes.
                var dataSize = ImageWidth * ImageHeight * (int)DataSize;

                var host = arguments.GetValue("HostIp", "127.0.0.1");
                // A host name rather than a literal address is resolved to its first IPv4 address.
                if (!System.Net.IPAddress.TryParse(host, out _)) { host = System.Net.Dns.GetHostEntry(host, System.Net.Sockets.AddressFamily.InterNetwork).AddressList[0].ToString(); }

                var bufferSize = arguments.GetValueInt("BufferSize", 100);
                var mmfFile = arguments.GetValue("MemoryMappedFile", "");
                // Without a memory-mapped file, frames arrive over UDP multicast. MulticastAddress
                // overrides the discovered address, but the port always comes from discovery.
                if ("".Equals(mmfFile))
                {
                    var timeoutExceptionMs = arguments.GetValueInt("TimeoutExceptionMs", 5000);

                    _dataReaderClient = new StreamClient(arguments.GetValue("MulticastAddress", device.Services.Multicast.Address), device.Services.Multicast.Port, host, dataSize, bufferSize, this, timeoutExceptionMs, arguments.OnError);
                }
                else
                {
                    // The server is told which file to write to before the reader that maps it is
                    // created.
                    _commandClient.UseMemoryMappedFile(mmfFile);
                    _dataReaderClient = new MmfReaderClient(mmfFile, dataSize, bufferSize, this);
                }
                _dataReaderClient.Start();

                Runtime.SendEvent("CameraInitializationComplete", "InitializationEvent", 6001, true);

                // Ethernet warnings for the RPC address are joined with ';' into a single string.
                Warnings = string.Join(";", EthernetCameraUtils.GetEthernetWarnings(System.Net.IPAddress.Parse(_device.Services.Rpc.Addresses[0]), EthernetCameraUtils.Driver.Unknown));
                return;
            }
            throw new Exception("Camera type " + cameraType + " not found");
        }

        /// <summary>
        /// Stores the current values in the caches so later getters skip the round trip to the
        /// camera.
        /// </summary>
        private void CacheVariablesForPerformanceLaterInApplication()
        {
            _wavelength = Wavelengths;
            _spectralWindow = SpectralWindowing;
            _spatialWindow = SpatialWindowing;
        }

        public override void PreCaptureFrames()
        {
            // The push task is given a delegate that captures the next frame; PostCaptureFrames
            // waits on this same task, so the two must be called as a pair.
            if (CameraPushesFrames) _pushTask = OnFrameCallback.CreatePushTask(this, () => { CaptureNextFrame(OnFrameCallback); });
        }

        public override void CaptureFrame() { CaptureNextFrame(OnFrameCallback); }

        /// <summary>
        /// A null callback or an empty reader queue captures nothing. A delivered line is handed
        /// back to the reader only after OnFrame returns.
        /// </summary>
        private void CaptureNextFrame(OnFrameCallback callback)
        {
            if (callback != null)
            {
                var pixelLine = _dataReaderClient.NextPixelLine();
                if (pixelLine != null)
                {
                    callback.OnFrame(pixelLine, _dataReaderClient.QueueSize);
                    _dataReaderClient.Return(pixelLine);
                }
            }
        }

        public override void PostCaptureFrames() { if (CameraPushesFrames) _pushTask.WaitFinished(); }

        public override int ImageWidth
        {
            get
            {
                // Cached until spatial binning or windowing clears it.
                _lineWidth ??= new LineWidth(_commandClient.GetValueInt("camera.image.width"));
                return _lineWidth.Value;
            }
        }

        public override int ImageHeight
        {
            get
            {
                // Cached until spectral binning or windowing clears it.
                _bandCount ??= new BandCount(_commandClient.GetValueInt("camera.image.height"));
                return _bandCount.Value;
            }
        }

        public override DataSize DataSize
        {
            get
            {
                // Fetched once; unlike the other caches, no setter here clears it.
                if (_dataSize.Equals(default(DataSize)))
                {
                    _dataSize = CameraHelper.FromEvinceDataSize(_commandClient.GetValueInt("camera.data.bytesperpixel"));
                }
                return _dataSize;
            }
        }

        public override string Wavelengths
        {
            get
            {
                // Turns a bracketed, comma-separated table into semicolon form, e.g.
                // "[400.5,401.2]" becomes "400.5;401.2"; the result is cached until binning or
                // windowing clears it.
                return _wavelength ??= (_commandClient.GetIndexValue("camera.wavelengthtable")
                    .Replace("[", "")
                    .Replace("]", "")
                    .Replace(",", ";"));
            }
        }

        public override float MaxSignal
        {
            get
            {
                // Read once and kept for the camera's lifetime.
                _maxSignal ??= new MaxSignal(_commandClient.GetValue("camera.data.maxnumber"));
                return _maxSignal.Value;
            }
        }

        public override float FrameRate
        {
            get
            {
                _frameRate ??= new FrameRate(_commandClient.GetValue("camera.framerate"));
                return _frameRate.Value;
            }
            set
            {
                _commandClient.SetValue("camera.framerate", value);
                // Clearing the cache makes the next get read back the value the camera actually
                // holds.
                _frameRate = null;
            }
        }

        public override float IntegrationTime
        {
            get
            {
                // The camera value is scaled by 1000 on read, and the setter divides by 1000 on
                // write, so setting 2500 sends 2.5 and reading 2.5 gives 2500.
                _integrationTime ??= new IntegrationTime(_commandClient.GetValue("camera.exposure") * 1000);
                return _integrationTime.Value;
            }
            set
            {
                _commandClient.SetValue("camera.exposure", (value / 1000f));
                _integrationTime = null;
            }
        }

        public override int BinningSpectral
        {
            // Reads the current binning as a number but writes it as an index into the allowed
            // list; a non-numeric current value throws.
            get { return int.Parse(_commandClient.GetCurrentValue("camera.binning.spectral")); }
            set
            {
                // For example, an allowed list of "1,2,4,8" with value 4 sends index "2".
                var index = GetBinningIndex(_commandClient.GetIndexValue("camera.binning.spectral"), value);
                _commandClient.SetCurrentIndex("camera.binning.spectral", index);
                // Spectral binning changes the band count, the spectral window and the wavelengths,
                // so their caches are cleared.
                _bandCount = null;
                _spectralWindow = null;
                _wavelength = null;
            }
        }

        public override int BinningSpatial
        {
            get { return int.Parse(_commandClient.GetCurrentValue("camera.binning.spatial")); }
            set
            {
                var index = GetBinningIndex(_commandClient.GetIndexValue("camera.binning.spatial"), value);
                _commandClient.SetCurrentIndex("camera.binning.spatial", index);
                // Spatial binning changes the line width and the spatial window, so only those
                // caches are cleared.
                _lineWidth = null;
                _spatialWindow = null;
            }
        }

        /// <summary>
        /// Removes line breaks, quotes, brackets and spaces, then finds the value's position in the
        /// comma-separated list: "[\"1\", \"2\", \"4\"]" with value 4 gives "1,2,4" and returns
        /// "2". A value not in the list throws, naming the allowed values.
        /// </summary>
        private static string GetBinningIndex(string possibleBinnings, int value)
        {
            var trimmedBinnings = possibleBinnings
                        .Replace("\r", "")
                        .Replace("\n", "")
                        .Replace("\"", "")
                        .Replace("[", "")
                        .Replace("]", "")
                        .Replace(" ", "");
            var index = Array.FindIndex(trimmedBinnings.Split(","), w => w.Equals(value.ToString()));
            if (index >= 0) { return index.ToString(); }
            throw new Exception($"Illegal binning value, {trimmedBinnings} is allowed, got: {value}");
        }

        public string SpectralWindowing
        {
            get
            {
                // An uncached value is built as "top;height" from two reads but not stored; only
                // CacheVariablesForPerformanceLaterInApplication fills the cache.
                if (_spectralWindow != null) return _spectralWindow;
                var top = _commandClient.GetValueInt("camera.windowing.top");
                var height = _commandClient.GetValueInt("camera.windowing.height");
                return $"{top};{height}";
            }
            set
            {
                // Caches are cleared before any command is sent. An empty value resets windowing
                // on both axes, not just the spectral one.
                _bandCount = null;
                _spectralWindow = null;
                _wavelength = null;
                if (string.IsNullOrEmpty(value))
                {
                    ResetWindowing();
                    return;
                }
                // The value must be "top;height"; without a ';' the second index throws before
                // anything is sent. Height is written before top.
                var top = value.Split(";")[0];
                var height = value.Split(";")[1];
                _commandClient.SetValue("camera.windowing.height", height);
                _commandClient.SetValue("camera.windowing.top", top);
            }
        }

        public string SpatialWindowing
        {
            get
            {
                // Format is "left;width"; as with the spectral window, only the cache-filling
                // method stores it.
                if (_spatialWindow != null) return _spatialWindow;
                var left = _commandClient.GetValueInt("camera.windowing.left");
                var width = _commandClient.GetValueInt("camera.windowing.width");
                return $"{left};{width}";
            }
            set
            {
                _lineWidth = null;
                _spatialWindow = null;
                // An empty value resets all windowing, which also clears the spectral caches.
                if (string.IsNullOrEmpty(value))
                {
                    ResetWindowing();
                    return;
                }
                var left = value.Split(";")[0];
                var width = value.Split(";")[1];
                // Width is written before left; a value without ';' throws before either is sent.
                _commandClient.SetValue("camera.windowing.width", width);
                _commandClient.SetValue("camera.windowing.left", left);
            }
        }

        public bool PreProcessing
        {
            get { return _commandClient.GetValueBool("preprocessing.enabled"); }
            // Sends the feature without waiting; confirmation arrives as a valueChanged event,
            // which Initialize relies on.
            set { _commandClient.SendToServer(new CameraFeature("preprocessing.enabled", value)); }
        }
        public int PreProcessingBatchFrames
        {
            get { return _commandClient.GetValueInt("preprocessing.batch.frames"); }
            set { _commandClient.SendToServer(new CameraFeature("preprocessing.batch.frames", value)); }
        }

        public int ProcessingBatchFrames
        {
            get { return _commandClient.GetValueInt("processing.batch.frames"); }
            set { _commandClient.SendToServer(new CameraFeature("processing.batch.frames", value)); }
        }

        /// <summary>
        /// These flags are queried on every access without caching, which lets Initialize poll
        /// them.
        /// </summary>
        private bool IsTestImage { get { return _commandClient.GetValueBool("camera.image.istestimage"); } }
        private bool Initialized { get { return _commandClient.GetValueBool("camera.isinitialized"); } }
        public override bool Stable { get { return _commandClient.GetValueBool("camera.temperature.stable"); } }
        /// <summary>
        /// The getter reports true whatever the camera state; only the setter talks to the camera,
        /// enabling or disabling streaming.
        /// </summary>
        public override bool Streaming { get { return true; } set { if (value) _commandClient.EnableStreaming(); else _commandClient.DisableStreaming(); } }

        protected override void Dispose(bool disposing)
        {
            // The flag makes cleanup run once, while base.Dispose still runs on every call.
            if (!_isDisposed)
            {
                _isDisposed = true;
                if (disposing)
                {
                    Stop();
                    _serverCameraRpc20?.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
