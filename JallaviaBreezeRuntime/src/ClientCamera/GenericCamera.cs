/*
 * Connects to a discovered network camera, configures it over a command client and receives pixel
 * lines through a data reader client, which is either a multicast stream or a memory-mapped file.
 * Initialize runs the whole startup sequence: it runs discovery, picks a device, registers an
 * event callback, waits for the camera to become initialized and stable, enables preprocessing,
 * applies binning, starts streaming and finally starts the reader. Geometry and timing getters
 * fetch a value from the server on first use and keep it in a field. Setters that change the image
 * clear the dependent fields so that the next read fetches them again. When test arguments are
 * given, a static simulated server camera is created and shared by all instances until Stop clears
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;
using Jallavia.Breeze.Runtime.ClientCamera.ServerCamera;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Time = Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Breeze.Runtime.ClientCamera
{
	public class GenericCamera : Camera
	{
		private CommandClient _commandClient;
		
		private DataReaderClient _dataReaderClient;
		
		/// <summary>
		/// Shared by every instance: it is created by GetAvailableDevices in test mode and set back
		/// to null by Stop, so the next test-mode discovery builds a new one.
		/// </summary>
		private static ServerCameraRpc20 _serverCameraRpc20;
		
		/// <summary>
		/// Created in PreCaptureFrames and awaited in PostCaptureFrames.
		/// </summary>
		private OnFrameCallback.PushTask _pushTask;
		
		private long _expectedFrame = 0;
		
		/// <summary>
		/// A struct, so the default value means the size has not been fetched yet.
		/// </summary>
		private DataSize _dataSize;
		
		// if the value is null it needs to be refetched from the server
		private FrameRate _frameRate;
		private LineWidth _lineWidth;
		private BandCount _bandCount;
		private IntegrationTime _integrationTime;
		
		private string _wavelength;
		private string _spectralWindow;
		private string _spatialWindow;
		private MaxSignal _maxSignal;

		/// <summary>
		/// Static and shared; it is cleared and refilled on each GetAvailableDevices call, and
		/// Initialize picks its device from it.
		/// </summary>
		private static readonly List<DiscoveryMessage> DiscoveredDevices = new List<DiscoveryMessage>();

		private DiscoveryMessage _device;

		public GenericCamera(IRuntime? runtime = null) : base(runtime)
		{
			// This makes PreCaptureFrames create a push task instead of relying only on
			// CaptureFrame.
			CameraPushesFrames = true;
		}
		
		private void Stop()
		{
			// Streaming is switched off only when the command client exists, because the Streaming
			// setter calls into it.
			if (_commandClient != null)
			{
				Streaming = false;
				_commandClient.Dispose();
			}
			_dataReaderClient?.Stop();
			_serverCameraRpc20?.Stop();
			_serverCameraRpc20 = null;
		}

		public override float Temperature
		{
			get
			{
				// Asks the server to refresh the temperature before the value is read back.
				_commandClient.SendToServer(new CameraCommand("camera.temperature.update"));
				return _commandClient.GetTemperature("scb.temperature.temp3");
			}
		}

		/// <summary>
		/// The state string is compared without regard to case, so "open" and "OPEN" both count as
		/// open.
		/// </summary>
		public override bool Shutter => _commandClient.GetCurrentValue("camera.shutter.state").EqualsIgnoreCase("Open");


		public override void OpenShutter()
		{
			_commandClient.SendToServer(new CameraCommand("camera.shutter.open"));
        }

		public override void CloseShutter()
		{
			_commandClient.SendToServer(new CameraCommand("camera.shutter.close"));
		}
		
		public override void ClearBuffers()
		{
			// Does nothing before Initialize, because the reader is still null then.
			_dataReaderClient?.ReSync();
		}

		/// <summary>
		/// Clears every cached value that depends on windowing, so later reads go back to the
		/// server.
		/// </summary>
		public void ResetWindowing()
		{
			_commandClient.SendToServer(new CameraCommand("camera.windowing.reset"));
			_bandCount = null;
			_lineWidth = null;
			_spectralWindow = null;
			_spatialWindow = null;
			_wavelength = null;
		}

		public override void OnTakeWhiteReference()
		{
			// The call is forwarded only to a simulated camera, and only when it reports a
			// reference.
			if(_serverCameraRpc20 != null && HasReference)
			{
				_serverCameraRpc20.Camera.OnTakeWhiteReference();
			}
		}

		public override void OnWhiteReferenceTaken()
		{
			if(_serverCameraRpc20 != null && HasReference)
			{
				_serverCameraRpc20.Camera.OnWhiteReferenceTaken();
			}
		}

		public StateType State
		{
			// Without a simulated camera this always reports RUNNING, and the setter below does
			// nothing.
			get => (_serverCameraRpc20?.Camera as SimulatorCamera)?.State ?? StateType.RUNNING;
			set
			{
				if(_serverCameraRpc20 != null)
				{
					(_serverCameraRpc20.Camera as SimulatorCamera).State = value;
				}
			}
		}
		
		/// <summary>
		/// A real camera, meaning one with no simulated server, always reports true.
		/// </summary>
		public override bool HasReference => _serverCameraRpc20 == null || (_serverCameraRpc20.Camera as SimulatorCamera).HasReference;

		public static string[] GetAvailableDevices(CommandArgs arguments)
		{
			// If either test argument is non-empty, a simulated server camera on the loopback
			// address is started before discovery runs, unless one already exists.
			if (!string.IsNullOrEmpty(arguments.GetValue("UseServerCameraForTest")) ||
			    !string.IsNullOrEmpty(arguments.GetValue("RawDataFilePath")))
			{
				DiscoveredDevices.Clear();
				if (_serverCameraRpc20 == null)
				{
					_serverCameraRpc20 = new ServerCameraRpc20(arguments, new SimulatorCamera(null), "[1,2,4,8]", "[1,2,4,8]", "127.0.0.1", "127.0.0.1");
                }
			}

			// Discovery yields at most one device per call, so the list holds zero or one entry
			// afterwards; the Id check stops duplicates.
			DiscoveredDevices.Clear();
            using (var cameraDiscovery = new CameraDiscovery())
			{
				var discovered = cameraDiscovery.Start();
				if (discovered != null && !DiscoveredDevices.Any(elem => elem.Id.Equals(discovered.Id)))
				{
					DiscoveredDevices.Add(discovered);
				}
			}

			return DiscoveredDevices.Select(GetXmlName).ToArray();
		}

		private static string GetXmlName(DiscoveryMessage message)
		{
			return GetXmlName(message.System.Name);
		}

		/// <summary>
		/// Cuts the name at the first '#' and removes all spaces, e.g. "Cam A #2" becomes "CamA".
		/// </summary>
		private static string GetXmlName(string name)
		{
			var i = name.IndexOf("#", StringComparison.Ordinal);
			if (i >= 0)
			{
				name = name.Substring(0,i);
			}

			return name.Replace(" ", "");
		}
		
		public override void Initialize(CommandArgs arguments)
		{
			// Runs discovery again, which refills DiscoveredDevices before the selection below.
			if (GetAvailableDevices(arguments).Length == 0)
			{
				throw new CodedException(CodedMessage.CameraErrorCode, "No camera discovered!");
			}
			var cameraType = arguments.GetValue("CameraType", "");
			// Looks for the normalized name that matches CameraType and falls back to the first
			// device; the index is safe because the length check above passed.
			var device = DiscoveredDevices.FirstOrDefault(
                discoveryMessage => GetXmlName(discoveryMessage).Equals(cameraType))
			            ?? DiscoveredDevices[0];
			if (device != null)
			{
				// Captured by the event callback: it turns true when a valueChanged event carries
				// "preprocessing.enabled" together with true, and the wait further down polls it.
				var preProcessingEnabled = false;
				_device = device;
				_commandClient = new CommandClient(device.Services.Rpc.Addresses[0], device.Services.Rpc.Port, cameraMethod =>
				{
					if (cameraMethod.Method.Equals("valueChanged"))
					{
						Logger.Trace($"Value changed: {cameraMethod}");
						if(cameraMethod.Params.Contains("preprocessing.enabled") && cameraMethod.Params.Contains(true))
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
						// Server errors go to the caller's OnError handler when one is given;
						// otherwise they are only logged.
						if(arguments.OnError != null)
						{
							arguments.OnError(new CodedException(CodedMessage.CameraErrorCode, cameraMethod.ToString()));
						}
						else
						{							
							Logger.Error($"Camera error event: {cameraMethod}");
						}
					}
					else
					{
						Logger.Trace($"Unknown camera event: {cameraMethod}");
					}
				});

				// The overall timeout defaults to 5 seconds, and each waiting stage below defaults
				// to it unless its own argument is set.
				var timeout = arguments.GetSec("TimeOut", 5);

				var initTimeOut = arguments.GetSec("InitializeTimeOut", timeout);
				// Polls every 100 ms and throws once initTimeOut has passed.
				ThreadUtil.AwaitOrThrow(() => Initialized, new Time.MilliSeconds(100), initTimeOut,
					$"Timeout ({initTimeOut.Compact()}) waiting for camera to be initialized");

				Runtime?.SendEvent("CameraIsInitialized");

				var stableTimeOut = arguments.GetSec("StableTimeOut", timeout);
				ThreadUtil.AwaitOrThrow(() => Stable, new Time.MilliSeconds(100), stableTimeOut,
					$"Timeout ({stableTimeOut.Compact()}) waiting for camera to be stable");

				Runtime?.SendEvent("CameraIsStable");

				// Startup is aborted while the camera outputs a test image.
				if (IsTestImage)
				{
					throw new CodedException(CodedMessage.CameraErrorCode,
						"Camera is set to test image, needs to be false");

				}

				Runtime?.SendEvent("CameraTestImageOk");

				OpenShutter();

				// If preprocessing is already on, the flag is set here directly, so the wait below
				// does not depend on a change event.
				if (!PreProcessing)
				{
					PreProcessing = true;
				}
				else
				{
					preProcessingEnabled = true;
				}

				var preProcessingTimeOut = arguments.GetSec("PreprocessingTimeOut", timeout);
				ThreadUtil.AwaitOrThrow(()=> preProcessingEnabled, preProcessingTimeOut, $"Timeout ({preProcessingTimeOut.Compact()}) waiting for preProcessing to be enabled");
				PreProcessingBatchFrames = 1;
				ProcessingBatchFrames = 1;

				// Each binning value must be in the camera's allowed list, or the setter throws.
				BinningSpatial = arguments.GetValueInt("BinningSpatial", 1);
				BinningSpectral = arguments.GetValueInt("BinningSpectral", 1);

				Streaming = true;

				// Must run after binning and streaming are set, so the cached strings match the
				// final geometry.
				CacheVariablesForPerformanceLaterInApplication();

				// Bytes per raw frame: width × height × the integer value of DataSize, e.g. 640 ×
				// 100 × 2 = 128000.
				var rawImageSize = ImageWidth * ImageHeight * (int) DataSize;

				var hostIp = arguments.GetValue("HostIp", "127.0.0.1");

				// A host name is resolved to its first IPv4 address.
				if (!System.Net.IPAddress.TryParse(hostIp, out _))
				{
					var ipAddresses = System.Net.Dns.GetHostEntry(hostIp, System.Net.Sockets.AddressFamily.InterNetwork);
					hostIp = ipAddresses.AddressList[0].ToString();
				}

				var bufferSize = arguments.GetValueInt("BufferSize", 100);

				var mmfs = arguments.GetValue("MemoryMappedFile", "");

				// An empty MemoryMappedFile setting selects multicast; MulticastAddress can
				// override the discovered address, but the port always comes from discovery.
				if (mmfs.Equals(""))
				{
					var timeoutMs = arguments.GetValueInt("TimeoutExceptionMs", 5000);

					_dataReaderClient = new StreamClient(arguments.GetValue("MulticastAddress", device.Services.Multicast.Address), device.Services.Multicast.Port,
						hostIp, rawImageSize, bufferSize, this, timeoutMs, arguments.OnError);
				}
				else
				{
					// The server is told about the mapped file before the reader is created on it.
					_commandClient.UseMemoryMappedFile(mmfs);
					_dataReaderClient = new MmfReaderClient(mmfs, rawImageSize, bufferSize, this);
				}

				_dataReaderClient.Start();

				Runtime?.SendEvent("CameraInitializationComplete");

				// Warnings for the camera's RPC address are joined with ';'.
				Warnings = String.Join(";", EthernetCameraUtils.GetEthernetWarnings(System.Net.IPAddress.Parse(_device.Services.Rpc.Addresses[0]), EthernetCameraUtils.Driver.EVINCE));
			}
			else
			{
				throw new Exception("Camera type " + cameraType + " not found");
			}
		}

		private void CacheVariablesForPerformanceLaterInApplication()
		{
			_wavelength = Wavelengths;
			_spectralWindow = SpectralWindowing;
			_spatialWindow = SpatialWindowing;
		}

		public override void PreCaptureFrames()
		{
			// Reset at the start of each capture session, then set to the last delivered frame
			// number + 1.
			_expectedFrame = 0;
			if (CameraPushesFrames)
			{
				_pushTask = OnFrameCallback.CreatePushTask(this, () =>
				{
					CaptureNextFrame(OnFrameCallback);
				});
			}
		}

		public override void CaptureFrame()
		{
			CaptureNextFrame(OnFrameCallback);
		}

		private void CaptureNextFrame(OnFrameCallback callback)
		{
			if(callback != null)
			{
				// May return null, and in that case nothing is delivered on this call.
				var pixelLineWithTimestamp = _dataReaderClient.NextPixelLine();
				if (pixelLineWithTimestamp != null)
				{
					callback.OnFrame(pixelLineWithTimestamp, _dataReaderClient.QueueSize);
                    _expectedFrame = pixelLineWithTimestamp.FrameNumber + 1;
					// The line is handed back to the reader only after the callback has finished
					// with it.
					_dataReaderClient.Return(pixelLineWithTimestamp);
                }
			}
		}

		public override void PostCaptureFrames()
		{
			if (CameraPushesFrames)
			{
				_pushTask.WaitFinished();
			}
		}

		protected override void Dispose(bool freeManagedObjectsAlso)
		{
			Stop();
		}
		
		public override int ImageWidth
		{
			get
			{
				// The width is fetched once and stays cached until a binning, windowing or reset
				// call sets the field to null.
				if (_lineWidth == null)
				{
					_lineWidth = new LineWidth(_commandClient.GetValueInt("camera.image.width"));
				}

				return _lineWidth.Value;
			}
		}

		public override int ImageHeight
		{
			get
			{
				if (_bandCount == null)
				{
					_bandCount = new BandCount(_commandClient.GetValueInt("camera.image.height"));
				}

				return _bandCount.Value;
			}
		}

		public override DataSize DataSize
		{
			get
			{
				// A data size that equals the default value is fetched again on every read.
				if (_dataSize.Equals(default(DataSize)))
				{
					_dataSize = CameraHelper.FromEvinceDataSize(_commandClient.GetValueInt("camera.data.bytesperpixel"));
				}

				return _dataSize;
			}
		}

		public override string GetName => "Generic Camera";

		public override string GetCameraType => GetXmlName(_device);

		public override string Wavelengths
		{
			get
			{
				// The server's list is turned into ';'-separated text, e.g. "[400,410,420]"
				// becomes "400;410;420".
				return _wavelength ?? (_wavelength = _commandClient.GetIndexValue("camera.wavelengthtable").Replace("[", "").Replace("]", "").Replace(",", ";"));
			}
		}

		public override float MaxSignal
		{
			get
			{
				if (_maxSignal == null)
				{
					_maxSignal = new MaxSignal(_commandClient.GetValue("camera.data.maxnumber"));
				}

				return _maxSignal.Value;
			}
		}

		public override float FrameRate
		{
			get
			{
				if (_frameRate == null)
				{
					_frameRate = new FrameRate(_commandClient.GetValue("camera.framerate"));
				}

				return _frameRate.Value;
			}
			set
			{
				// The cache is cleared so the next read returns the value the server actually
				// applied.
				_commandClient.SetValue("camera.framerate", value);
				_frameRate = null;
			}
		}

		public override float IntegrationTime
		{
			get
			{
				if (_integrationTime == null)
				{
					// The server value is scaled by 1000, and the setter divides by 1000; e.g. a
					// server value of 2 reads as 2000.
					_integrationTime = new IntegrationTime(_commandClient.GetValue("camera.exposure") * 1000);
				}

				return _integrationTime.Value;
			}
			set
			{
				_commandClient.SetValue("camera.exposure", value / 1000);
				_integrationTime = null;
			}
		}

		public override Interleave Interleave => Interleave.BAND;

		public override int BinningSpectral
		{
			// Not cached: every read asks the server and parses the current value.
			get => int.Parse(_commandClient.GetCurrentValue("camera.binning.spectral"));
			set 
			{
				// The server expects an index into its allowed list rather than the value itself;
				// band count, wavelengths and spectral window depend on it, so they are cleared.
				var index = GetBinningIndex(_commandClient.GetIndexValue("camera.binning.spectral"), value);
				_commandClient.SetCurrentIndex("camera.binning.spectral", index);
				_bandCount = null;
				_wavelength = null;
                _spectralWindow = null;
			}
		}

        public override int BinningSpatial
		{
			get => int.Parse(_commandClient.GetCurrentValue("camera.binning.spatial"));
			set
			{
				var index = GetBinningIndex(_commandClient.GetIndexValue("camera.binning.spatial"), value);
				_commandClient.SetCurrentIndex("camera.binning.spatial", index);
				_lineWidth = null;
                _spatialWindow = null;
			}
		}

		private static string GetBinningIndex(string possibleBinnings, int value)
		{
			// Strips quotes, brackets, spaces and line breaks, e.g. "[\"1\", \"2\", \"4\"]"
			// becomes "1,2,4"; a value of 4 then gives index "2".
			var binnings = possibleBinnings.Replace("\r", "").Replace("\n", "").Replace("\"", "").Replace("[", "")
				.Replace("]", "").Replace(" ", "");
			var index = Array.FindIndex(binnings.Split(","), w => w.Equals(value.ToString()));
			if (index >= 0)
			{
				return index.ToString();
			}

			throw new Exception($"Illegal binning value, {binnings} is allowed, got: {value}");
		}

        public string SpectralWindowing
		{
			get
			{
				// Only the value stored at initialization is cached; otherwise the result is
				// fetched on every read and not stored.
				if (_spectralWindow != null)
				{
                    return _spectralWindow;
                }
				var top = _commandClient.GetValueInt("camera.windowing.top");
				var height = _commandClient.GetValueInt("camera.windowing.height");
				return $"{top};{height}";
            }
            set
			{
                _bandCount = null;
                _spectralWindow = null;
                _wavelength = null;
                // A null or empty value resets all windowing.
                if (string.IsNullOrEmpty(value))
				{
					ResetWindowing();
					return;
				}
				// Expects "top;height", e.g. "10;100"; a value without ';' throws, and height is
				// sent before top.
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
				if (_spatialWindow != null)
				{
					return _spatialWindow;
                }
				var left = _commandClient.GetValueInt("camera.windowing.left");
				var width = _commandClient.GetValueInt("camera.windowing.width");
				return $"{left};{width}";
            }
            set
			{
                _lineWidth = null;
                _spatialWindow = null;
                if (string.IsNullOrEmpty(value))
				{
					ResetWindowing();
					return;
				}
				// Expects "left;width", e.g. "0;512"; width is sent before left.
				var left = value.Split(";")[0];
				var width = value.Split(";")[1];
				_commandClient.SetValue("camera.windowing.width", width);
				_commandClient.SetValue("camera.windowing.left", left);
            }
		}


		public bool PreProcessing
		{
			get => _commandClient.GetValueBool("preprocessing.enabled");
			// Only sends the request; Initialize waits for the change event.
			set => _commandClient.SendToServer(new CameraFeature("preprocessing.enabled", value));
		}

		public int PreProcessingBatchFrames
		{
			get => _commandClient.GetValueInt("preprocessing.batch.frames");
			set => _commandClient.SendToServer(new CameraFeature("preprocessing.batch.frames", value));
		}

		public int ProcessingBatchFrames
		{
			get => _commandClient.GetValueInt("processing.batch.frames");
			set => _commandClient.SendToServer(new CameraFeature("processing.batch.frames", value));
		}

		private bool IsTestImage => _commandClient.GetValueBool("camera.image.istestimage");

		private bool Initialized => _commandClient.GetValueBool("camera.isinitialized");

		public override bool Stable => _commandClient.GetValueBool("camera.temperature.stable");
		
		public override bool Streaming
		{
			// Always reads true, whatever was last set.
			get => true;
			set
			{
				if (value)
				{
					_commandClient.EnableStreaming();
				}
				else
				{
					_commandClient.DisableStreaming();
				}
			}
		}
	}
}
