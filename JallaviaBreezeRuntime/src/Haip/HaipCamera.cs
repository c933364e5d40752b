/*
 * Drives a networked hyperspectral line camera through HaipClient, using the HostIp and Port
 * arguments (port 7892 by default). Discovery and mode listing go through GetConfig, which
 * serializes access under a static lock and can start a static in-process HaipServer for tests.
 * Initialize builds the client used by every later property, reads the config and sets the mode.
 * Between PreCaptureFrames and PostCaptureFrames the client pushes band-interleaved-by-pixel
 * lines, which are converted to band-interleaved-by-line and passed to OnFrameCallback.
 */
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Jallavia.Breeze.Runtime.Haip
{
    public class HaipCamera : Camera, IModes
    {
        private bool _isDisposed;

        private HaipClient _client;
        private HaipClient.CamConfig _config;

        private static HaipServer _server;
        public override float Temperature => _client.GetTemperature();
        public override Interleave Interleave => Interleave.Bil;

        public override string GetName => "HAIP Solutions";

        public override string GetCameraType => _cameraType;

        public HaipCamera(IRuntime runtime) : base(runtime)
        {
            // Set here so PreCaptureFrames opens the stream; CaptureFrame then has nothing to do.
            CameraPushesFrames = true;
        }

        private void Stop()
        {
            // Clearing the static field lets a later GetConfig with the test flag start a new
            // server; it is shared by all instances.
            _server?.Stop();
            _server = null;
        }

        public override bool Shutter => false;

        public override void OpenShutter()
        {
        }

        public override void CloseShutter()
        {
        }

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private static string _cameraType = "N/A";
        private static readonly Lock ConfigLock = new Lock();

        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            // The first item is also stored in the static _cameraType, which GetCameraType then
            // returns.
            var config = GetConfig(arguments);
            if (config != null)
            {
                return
                [
                    new CameraTypeItem(_cameraType = config.Value.ToString()),
                ];
            }

            return Array.Empty<CameraTypeItem>();
        }

        private static HaipClient.CamConfig? GetConfig(CommandArgs arguments)
        {
            // Holding the lock across the check and Start keeps concurrent discovery calls from
            // creating two test servers.
            using (ConfigLock.EnterScope())
            {
                if (!string.IsNullOrEmpty(arguments.GetValue("UseServerCameraForTest")) && _server == null)
                {
                    _server = new HaipServer(arguments.GetValue("HostIp"), arguments.GetValue("Port", 7892));
                    _server.Start();
                }

                try
                {
                    var client = new HaipClient(arguments.GetValue("HostIp"), arguments.GetValue("Port", 7892));
                    // Each call opens a fresh client; a failure is logged and reported as null, so
                    // callers see no devices or modes instead of an exception.
                    return client.Init();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return null;
                }
            }
        }

        public override void Initialize(CommandArgs arguments)
        {
            // Discovery runs its own client and Init; the client kept below connects again.
            if (GetAvailableDevices(arguments).Length == 0)
            {
                throw new CodedException(CodedMessage.CameraErrorCode, "No camera discovered");
            }

            var pixelDataOffset = arguments.GetValue("PixelDataOffset", -1);
            _client = new HaipClient(arguments.GetValue("HostIp"), arguments.GetValue("Port", 7892))
            {
                PixelDataOffset = pixelDataOffset
            };

            _config = _client.Init();

            var modeId = arguments.GetValueInt("ModeId", 0);
            // Also reads the resolution that ImageWidth and ImageHeight depend on, so it must
            // follow Init.
            SetModeId(modeId);

            // IPAddress.Parse throws FormatException if the client address is not a literal IP
            // address.
            Warnings = string.Join(";", EthernetCameraUtils.GetEthernetWarnings(IPAddress.Parse(_client.IpAddress), EthernetCameraUtils.Driver.HaipNative));
        }

        public override void PreCaptureFrames()
        {
            if (!CameraPushesFrames)
            {
                return;
            }
            // One line object is reused for every frame, so each callback overwrites the buffer
            // the previous consumer received.
            int dataSize = (int)_client.GetDataSize();
            var pixelLine = new PixelLineWithTimestamp(dataSize, 0);
            var pixelData = pixelLine.PixelData.Data;
            int pixelsInLine = ImageWidth;
            int wavelengths = ImageHeight;
            // Computed in long so a large width times band count cannot overflow int.
            long lineBytes = (long)pixelsInLine * wavelengths * sizeof(ushort);

            // Dropped lines return before the increment, so delivered lines stay numbered 1, 2, 3
            // and so on.
            FrameNumber = 1;
            _client.StartCameraStream((_, data) =>
            {
                // Reading the callback once means the null check and the call use the same
                // reference.
                var cb = OnFrameCallback;
                if (cb != null)
                {
                    // A short line or undersized buffer is dropped here so the converter's
                    // argument exceptions are never thrown inside the stream callback; a
                    // resolution above int.MaxValue casts to a negative size and is dropped too.
                    if (pixelsInLine < 0 || wavelengths < 0 || data.Length < lineBytes || pixelData.Length < lineBytes)
                    {
                        Logger.Warn($"Dropping line of {data.Length} bytes, expected {lineBytes} bytes for {pixelsInLine} pixels x {wavelengths} bands into a buffer of {pixelData.Length} bytes");
                        return;
                    }
                    pixelLine.FrameNumber = FrameNumber++;
                    pixelLine.InTime = PrecisionTime.UtcTicks;
                    pixelLine.Temperature = 0;
                    ConvertSingleLineBipToBil(data, pixelsInLine, wavelengths, pixelData);
                    cb.OnFrame(pixelLine, 0);
                }
            });
        }

        public static unsafe void ConvertSingleLineBipToBil(Span<byte> bipLineBytes, int pixelsInLine, int wavelengths, byte[] pixelData)  // Optimized for ushort data values
        {
            ArgumentNullException.ThrowIfNull(pixelData);
            ArgumentOutOfRangeException.ThrowIfNegative(pixelsInLine);
            ArgumentOutOfRangeException.ThrowIfNegative(wavelengths);
            // Each sample is one ushort, so 640 pixels by 224 bands needs 286,720 bytes in both
            // buffers.
            long requiredBytes = (long)pixelsInLine * wavelengths * sizeof(ushort);
            if (requiredBytes > bipLineBytes.Length)
            {
                throw new ArgumentException($"Line holds {bipLineBytes.Length} bytes, {requiredBytes} bytes are needed", nameof(bipLineBytes));
            }
            if (requiredBytes > pixelData.Length)
            {
                throw new ArgumentException($"Buffer holds {pixelData.Length} bytes, {requiredBytes} bytes are needed", nameof(pixelData));
            }

            // Pinning both buffers gives fixed addresses for the ushort pointer walk below.
            fixed (byte* pBipBytes = &bipLineBytes.GetPinnableReference())
            fixed (byte* pBilBytes = pixelData)
            {
                ushort* pBip = (ushort*)pBipBytes;
                ushort* pBil = (ushort*)pBilBytes;
                // BIP stores sample (pixel, band) at pixel*wavelengths+band and BIL at
                // band*pixelsInLine+pixel. With 2 pixels and 3 bands, BIP
                // p0b0,p0b1,p0b2,p1b0,p1b1,p1b2 becomes p0b0,p1b0,p0b1,p1b1,p0b2,p1b2.
                for (int band = 0; band < wavelengths; band++)
                {
                    var bandStart = pBil + band * pixelsInLine;
                    var bipStart = pBip + band;

                    for (int pixel = 0; pixel < pixelsInLine; pixel++)
                    {
                        bandStart[pixel] = *bipStart;
                        bipStart += wavelengths;  // Move to the next pixel in BIP
                    }
                }
            }
        }

        public override void CaptureFrame()
        {
        }

        public override void PostCaptureFrames()
        {
            _client.StopCameraStream();
        }

        /// <summary>
        /// Columns are pixels along the line (the camera's y) and rows are spectral bands (its x).
        /// Read once per mode: a device request from the frame callback would stop the stream it
        /// runs on.
        /// </summary>
        private (uint width, uint height) _resolution;
        public override int ImageWidth => (int)_resolution.height;
        public override int ImageHeight => (int)_resolution.width;
        public override DataSize DataSize => DataSize.Bit16;
        /// <summary>
        /// Band names span SpectralMin to SpectralMax over ImageHeight bands of the current mode.
        /// </summary>
        public override string Wavelengths => BandNames.FromRange((float)_config.Modes[Mode].SpectralMin, (float)_config.Modes[Mode].SpectralMax, ImageHeight).ToWavelength();
        public override string RgbBands => $"{_config.Modes[Mode].RedChannelBandStd};{_config.Modes[Mode].GreenChannelBandStd};{_config.Modes[Mode].BlueChannelBandStd}";
        public override float MaxSignal => _config.Modes[Mode].MaxValue;
        public override float FrameRate
        {
            get => _client.GetFps();
            // The cast to uint truncates the fraction, so 12.7 becomes 12; IntegrationTime does
            // the same.
            set => _client.SetFPS((uint)value);
        }

        public override float IntegrationTime
        {
            get => _client.GetExposure();
            set => _client.SetExposure((uint)value);
        }

        public int Mode
        {
            // Each read asks the device, so properties indexing _config.Modes by Mode make one
            // request per use.
            get => _client.GetMode();
            set => _client.SetMode((uint)value);
        }

        public static string[] GetModes(CommandArgs arguments)
        {
            var result = new List<string>();
            var config = GetConfig(arguments);
            if (config != null)
            {
                for (int i = 0; i < config.Value.AvailableModes; i++)
                {
                    // Names are fixed char arrays padded with NULs, so a name "VNIR" padded to
                    // length 8 at index 0 lists as "0#VNIR".
                    result.Add($"{i}#{new string(config.Value.Modes[i].Name).TrimEnd('\0')}");
                }
            }
            return result.ToArray();
        }

        public string GetMode()
        {
            return _config.Modes[Mode].ToString();
        }

        public int GetModeId()
        {
            return Mode;
        }

        public override string SerialNo => _client.GetSerialNr();

        public void SetModeId(int modeId)
        {
            Mode = modeId;
            // Read once per mode change so frame-time code never queries the device.
            _resolution = _client.GetResolution();
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes cleanup run once; base.Dispose still runs on every call.
            if (!_isDisposed)
            {
                _isDisposed = true;
                if (disposing)
                {
                    // The null check covers a camera disposed before Initialize created the
                    // client.
                    _client?.StopCameraStream();
                    Stop();
                }
            }

            base.Dispose(disposing);
        }
    }
}
