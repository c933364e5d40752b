/*
 * Drives a networked dual-energy line camera through three channels: a UDP broadcast to discover
 * it, a command client for reading and writing parameters and receiving heartbeats, and a stream
 * client that delivers pixel lines. GetAvailableDevices stores the discovery reply in a static
 * field, and Initialize reads the IP and ports from it, running discovery itself if no reply is
 * stored. Initialize then waits until heartbeat voltages are within tolerance, pushes a fixed
 * configuration, builds a column reordering table and starts streaming and the reader. Each line
 * that is read is reordered in a reusable frame, written back into its buffer, handed to the frame
 * callback and returned to the reader. When test arguments are given, an optional static simulated
 * server supplies the buffer layout and receives shutter and reference calls.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Jallavia.Breeze.Runtime.ClientCamera;
using Jallavia.Breeze.Runtime.DeeTee.Packet;
using Jallavia.Breeze.Runtime.DeeTee.ServerCamera;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using ByteOrder = Jallavia.Hardware.Device.Devices.Cameras.ByteOrder;
using Udp = Jallavia.Breeze.Runtime.ClientCamera.Udp;

namespace Jallavia.Breeze.Runtime.DeeTee 
{
    /// <summary>
    /// Most parameter properties below are live round trips through the command client, so they
    /// only work after Initialize has created that client. Line width and integration time are
    /// cached instead, and their caches are cleared when the matching setter runs.
    /// </summary>
    public class DeeTeeCamera : Camera, IDynCalInterface
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filled in by the heartbeat callback set up in Initialize; it reads 0 until the first
        /// heartbeat arrives.
        /// </summary>
        public override float Temperature => _temperature;
        public double Humidity { get;private set; }

        public override Interleave Interleave => Interleave.Line;
        /// <summary>
        /// CaptureNextFrame does not decode incoming lines with this value; it picks the interleave
        /// and byte order itself.
        /// </summary>
        public override ByteOrder ByteOrder => ByteOrder.Host;

        public override bool NormalizeMin => false;

        public override string GetName => "Detection Technology";

        public override string GetCameraType => "X-Scan";

        private bool _isDisposed;

        private DeeTeeCommandClient _commandClient;
        private DeeTeeStreamClient _dataReaderClient;
        /// <summary>
        /// Static, so a single simulated server is shared by every instance of this class. It is
        /// created in GetAvailableDevices when a test argument is set and cleared by Stop.
        /// </summary>
        private static DeeTeeServerCamera _serverCamera;
        /// <summary>
        /// Created in PreCaptureFrames when frames are pushed, and waited on in PostCaptureFrames.
        /// </summary>
        private OnFrameCallback.PushTask _pushTask;

        /// <summary>
        /// Reset to 0 in PreCaptureFrames and set to one past the frame number of each delivered
        /// line.
        /// </summary>
        private long _expectedFrame;


        /// <summary>
        /// Null means the width must be read from the device again. The BinningSpatial setter
        /// clears it.
        /// </summary>
        private LineWidth _lineWidth;
        private IntegrationTime _integrationTime;
        private float _temperature;


        /// <summary>
        /// Static discovery result that holds the camera IP plus its command and image ports.
        /// Initialize skips discovery while it is non-null, and Stop sets it back to null so the
        /// next Initialize discovers again.
        /// </summary>
        private static BroadcastAckPacket ackPack;
        
        public DeeTeeCamera(IRuntime runtime) : base(runtime)
        {
            // Makes PreCaptureFrames create a push task that pulls lines continuously, instead of
            // relying only on CaptureFrame calls.
            CameraPushesFrames = true;
        }


        /// <summary>
        /// Tears down in dependency order. Streaming is switched off through the command client, so
        /// it must happen while that client still runs. The null check is needed because the
        /// Streaming setter dereferences _commandClient.
        /// </summary>
        private void Stop()
        {
            if (_commandClient != null)
            {
                Streaming = false;
                // Command client stop should be after
                _commandClient.Stop();
            }

            _dataReaderClient?.Dispose();

            // Both fields cleared here are static, so this resets discovery and the simulated
            // server for every instance, not just this one.
            _serverCamera?.Stop();
            _serverCamera = null;
            ackPack = null;
        }

        public override bool Shutter => false;

        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            // Passes a null runtime, which reaches the SimulatorCamera constructor if a test
            // server gets created.
            return GetAvailableDevices(arguments, null);
        }

        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments, IRuntime runtime)
        {
            if (arguments.IsSet("UseServerCameraForTest") || arguments.IsSet("RawDataFilePath"))
            {
                // Either test argument creates a local simulated server. The ??= keeps an existing
                // server on repeat calls.
                _serverCamera ??= new(arguments, new SimulatorCamera(runtime));
            }

            // HostIp defaults to loopback. A hostname is resolved to its first IPv4 address. That
            // happens before the try block, so a resolution failure propagates to the caller
            // instead of producing an empty list.
            var remoteHost = arguments.GetValue("HostIp", "127.0.0.1");
            IPAddress ip;
            if (!IPAddress.TryParse(remoteHost, out ip))
            {
                remoteHost = Dns.GetHostEntry(remoteHost, AddressFamily.InterNetwork).AddressList[0].ToString();
            }
            
            // The request goes to BroadCastPort, while BroadCastSendPort is handed to the UdpUser
            // constructor. Both default to 7000.
            var broadcastPort = arguments.GetValueInt("BroadCastPort", 7000);
            var broadCastSendPort = arguments.GetValueInt("BroadCastSendPort", 7000);
            // The using declaration disposes the socket on every exit, including the return from
            // inside the try.
            using var client = new Udp.UdpUser(remoteHost, broadCastSendPort);
            try
            {
                client.Bind();
                
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // Allowing broadcast is what lets the send to a .255 address below go out on this
                // socket.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

                // Fixed discovery request, converted to wire bytes by BroadcastPacket.
                var sendPacket = new BroadcastPacket("BCBC0102000018D81EC2FCFC");
                var bytes = sendPacket.ToBytes();

                // The receive is started before the send, so a reply that arrives immediately is
                // already being awaited.
                var udpReceiveTask = client.ReceiveAsync();
                var dotPos = remoteHost.LastIndexOf(".", StringComparison.Ordinal);
                // BroadcastIp=127.0.0.1 keeps the discovery of a simulated camera on this machine.
                var broadcastIp = arguments.GetValue("BroadcastIp", remoteHost.Substring(0, dotPos) + ".255");
                Logger.Debug("Setting broadcast ip to: " + broadcastIp);
                // Fire-and-forget send: the returned task is discarded and only the reply is
                // awaited.
                _ =client.SendAsync(bytes, bytes.Length, broadcastIp, broadcastPort);
                
                // Starts with a zero at index 5 so the loop body runs at least once.
                var reply = new byte[] { 0, 0, 0, 0, 0, 0 };
                // The ack is recognised by a nonzero byte at index 5; replies with a zero there
                // are dropped and the receive is armed again. The loop ends on a matching reply,
                // on cancellation, or when the timeout elapses.
                using var discoveryCts = CancellationTokenSource.CreateLinkedTokenSource(arguments.ProgressManager?.Token ?? CancellationToken.None);
                // TimeoutExceptionMs defaults to 5000 ms. When it elapses, Wait throws
                // OperationCanceledException, which the catch below turns into an empty result.
                discoveryCts.CancelAfter(arguments.GetValueInt("TimeoutExceptionMs", 5000));
                while (reply[5] == 0)
                {
                    var ca = discoveryCts.Token;
                    udpReceiveTask.Wait(ca);
                    // A reply shorter than six bytes makes the index check throw, which also ends
                    // in the catch.
                    reply = udpReceiveTask.Result.Buffer;
                    if (reply[5] > 0)
                    {
                        break;
                    } 
                    udpReceiveTask = client.ReceiveAsync();
                }
                
                // Stored statically so that Initialize, possibly on another instance, can read the
                // IP and ports.
                ackPack = new BroadcastAckPacket(reply);
                // Exactly one device entry is reported when any acknowledging reply arrives.
                return
                [
                    new CameraTypeItem("X-Scan")
                ];
            }
            catch (Exception x)
            {
                // Every failure in the try is logged and reported as "no devices". Initialize
                // turns that into a CodedException.
                Logger.Error(x);
                return [];
            }
        }

        
        // Camera
        public override void Initialize(CommandArgs arguments)
        {
            // Discovery runs only when no ack is stored, for example on first use or after Stop
            // has cleared it.
            if (ackPack == null)
            {
                var devices = GetAvailableDevices(arguments, Runtime);
                if (devices.Length == 0)
                {
                    throw new CodedException(CodedMessage.CameraErrorCode, "No camera discovered!");
                }
            }
            
            // The client listens on the port announced in the ack and sends to CommandPort, which
            // defaults to that port (the simulated server listens on its own CommandPort).
            var commandPort = arguments.GetValueInt("CommandPort", ackPack.CommandPort);
            
            // Default heartbeat set as max low values
            var latestHeartBeatPacket = new HeartbeatPacket(0f, 0f, 0f, 0f, 0f, 0f);
            // The heartbeat callback writes to the local latestHeartBeatPacket captured by this
            // lambda, and the wait predicate below reads that same variable. Because the default
            // packet is all zeros, it fails every voltage check, so the wait cannot pass until a
            // real heartbeat has arrived.
            _commandClient = new DeeTeeCommandClient(ackPack.IP, ackPack.CommandPort, commandPort,
                heartBeatPacket =>
                {
                    _temperature = heartBeatPacket.Temperature;
                    Humidity = heartBeatPacket.Humidity;

                    latestHeartBeatPacket = heartBeatPacket;
                    // A nonzero ErrorId is reported through OnError and logged, but initialization
                    // and streaming are not stopped.
                    if (heartBeatPacket.ErrorId != 0)
                    {
                        arguments.OnError?.Invoke(new CodedException(CodedMessage.CameraErrorCode, heartBeatPacket.ToString()));
                        Logger.Error($"Camera error event: {heartBeatPacket}");
                    }
                });

            // Set to 1 while waiting for stable voltages, then raised to 60 once they are stable.
            HeartBeatInterval = 1;

            // Primary
            ThreadUtil.AwaitOrThrow(() =>
                {
                    // Each voltage must lie strictly within a relative band. V1 must be within 2.4
                    // of 24 (21.6 to 26.4). V2 must be within 0.165 of 3.3, V3 within 0.125 of
                    // 2.5, and V4 within 0.055 of 1.1. The wait is bounded by the TimeOut
                    // argument, which defaults to 20.
                    return MathF.Abs(latestHeartBeatPacket.V1 - 24.0f) < 10 / 100f * 24.0f &&  // 10%
                           MathF.Abs(latestHeartBeatPacket.V2 - 3.3f) < 5 / 100f * 3.3f &&   // 5%
                           MathF.Abs(latestHeartBeatPacket.V3 - 2.5f) < 5 / 100f * 2.5f &&   // 5%
                           MathF.Abs(latestHeartBeatPacket.V4 - 1.1f) < 5 / 100f * 1.1f;     // 5%
                },
                arguments.GetSec("TimeOut", 20), "Failed to obtain minimum energy levels");

            Runtime.SendEvent("CameraIsStable", "InitializationEvent", 6001);

            HeartBeatInterval = 60;
            
            // Setting binning clears the cached line width, so every later ImageWidth read
            // reflects the new binning. Each assignment in this block is a separate command to the
            // camera.
            BinningSpatial = arguments.GetValueInt("SpatialBinning");
            OperationMode = 0; // 0:LineScan streaming, 1: Image Trigger Request, 2: Dynamic Energy compensation at top of LineImage/FrameRequest
            // Onboard gain, offset, baseline and PDC corrections are all switched off. The only
            // per-line processing in this class is the column reordering in CaptureNextFrame.
            GainCorrection = false;
            OffsetCorrecting = false;
            BaselineCorrecting = false;
            PDCCorrection = false;
            LineAveraging = 0;
            OutputScale = 0;
            OffsetAveraging = 0;
            ExternalLineTriggerStatus = false;
            ExternalFrameTriggerStatus = false;
            StampParityCheckMode = 0;
            XGCUType = 0; // 0:Live+BIAS stripped, 1:BIAS only, 2:BIAS+Live
	        TestPattern = 0; // 0:Off, 1:enumerate, 2:MAX_VALUE
            DmTestMode = 0; // 0:Disable, 1:move of the one pixel, 2:move of one bit
            LedLight = false; // Disables Green LED at camera
            PixelOrderMode = 0; // 0: Output 'HE' as first half frame and 'LE' as last half frame, default, 1:Output 'LE' as first half frame and 'HE' as last half frame
            Logger.Info($"Pixel Order Mode: {PixelOrderMode}");
            EnergyMode = 1; // 0: 2-ROIS, 1: 3-ROIs
            Logger.Info($"Energy Mode: {EnergyMode}"); 
            OffsetDelayMode = false; // 0: SLAVE POR CHIP 1: All CHIPS Slave
            CameraLinkDataFormat = 0; // 0:Dynamic live BIAS strip, 1: Live and BIAS, 2: "12bit ADC data
            Logger.Info($"Camera Link Data Format: {CameraLinkDataFormat}");

            // Must run after binning is set, because the reordering table and frame are sized from
            // ImageWidth.
            SetCalibrationValues(arguments);

            // RecalibData
            SetRecalibrationData(arguments);

            // Streaming is enabled only after the whole configuration has been sent, and before
            // the reader is created and started.
            Streaming = true;

            var bufferSize = arguments.GetValueInt("BufferSize", 100);
            // The byte count covers both rows at two bytes per pixel, for example width 512 gives
            // 512 × 2 × 2 = 2048 bytes per line.
            var imageBytesCount = ImageWidth * ImageHeight * (int)DataSize;
            var timeout = arguments.GetValueInt("TimeoutExceptionMs", 5000);
            // Reuses the discovery timeout argument as the read timeout of the stream client.
            _dataReaderClient = new(ackPack.IP, ackPack.ImagePort, imageBytesCount, bufferSize, this, timeout, arguments.OnError);
            _dataReaderClient.Start();
            
            Runtime.SendEvent("CameraInitializationComplete", "InitializationEvent", 6001);
            
            //Warning
            Warnings = string.Join(";", EthernetCameraUtils.GetEthernetWarnings(IPAddress.Parse(ackPack.IP), EthernetCameraUtils.Driver.Default));
        }

        /// <summary>
        /// Only stores values in properties; none of the dynamic calibration settings are sent to
        /// the camera here.
        /// </summary>
        private void SetCalibrationValues(CommandArgs arguments)
        {
            BaseLineOffset = arguments.GetValueInt("BaseLineCorrection", 52000);
            
            // Dynamic calibration for detection technology camera
            DynCalEnable = arguments.GetValueBool("DynCalEnable");
            DynCalLines = arguments.GetValueInt("DynCalLines", 100);
            DynCalThreshold = arguments.GetValueFloat("DynCalThreshold", 0.015f);
            DynCalNbBlockSaved = arguments.GetValueInt("DynCalNbBlockSaved", 10);

        }

        
        /*
        * Computes and stores geometric correction values for the line camera.
        * <para>
        * Constants used where obtained from 700-00230, Detection Technology Line geometric characteristics.
        * </para>
        */
        private void SetRecalibrationData(CommandArgs arguments)
        {
            // Reusable frame of ImageHeight rows by ImageWidth columns. Every incoming line is
            // copied into it, reordered and written back out.
            recalibrationFrame = (ShortFrame)RawHelper.CreateFrame(DataSize, new(ImageHeight), new (ImageWidth), BandNames.FromCamera(this));

            // GeoCorrEnable defaults to true. GetReordering2 returns, for each output column, the
            // source column index that CaptureNextFrame reads from.
            if (arguments.GetValueBool("GeoCorrEnable", true))
            {
                // Default values from 700-00230
                var sd = arguments.GetValueInt("SD", 1160);
                var dle = arguments.GetValueFloat("DLE", 36.411f);
                var dhe = arguments.GetValueFloat("DHE", 40.6f);
                var cPixel = arguments.GetValueFloat("CenterPixel", 458.5f);

                recalibrationMatrix = DeeTeeRecalibration.GetReordering2(sd, dle, dhe, cPixel,
                    ImageWidth);
            }
            else
            {
                // No recalibration, all reorganized in sequential order
                recalibrationMatrix = new int[ImageWidth];
                // Identity table, for example width 4 gives [0,1,2,3], which leaves every line
                // unchanged.
                for (var i = 0; i < recalibrationMatrix.Length; i++)
                {
                    recalibrationMatrix[i] = i;
                }
            }
            // Scratch row with the same length as the table, so the permutation reads only
            // original values.
            recalibrationTempArray = new short[recalibrationMatrix.Length];
        }

        /// <summary>
        /// The push task runs CaptureNextFrame against the frame callback until the capture ends.
        /// </summary>
        public override void PreCaptureFrames()
        {
            _expectedFrame = 0;
            if (CameraPushesFrames)
            {
                _pushTask = OnFrameCallback.CreatePushTask(this, () => CaptureNextFrame(OnFrameCallback));
            }
        }

        /// <summary>
        /// Pull path: reads and delivers at most one line per call.
        /// </summary>
        public override void CaptureFrame()
        {
            CaptureNextFrame(OnFrameCallback);
        }

        /// <summary>
        /// These three are allocated by SetRecalibrationData using the ImageWidth at initialization
        /// time.
        /// </summary>
        private int[] recalibrationMatrix;
        private short[] recalibrationTempArray;
        private ShortFrame recalibrationFrame;

        private void CaptureNextFrame(OnFrameCallback callback)
        {
            // Returns before reading, so no queued line is consumed when there is no callback to
            // receive it.
            if (callback == null)
            {
                return;
            }

            // A null result means no line was available, and nothing is delivered on this call.
            var buf = _dataReaderClient.NextPixelLine();
            if (buf != null)
            {
                // With the simulator, the buffer layout comes from the simulated camera; real
                // hardware lines are parsed as line-interleaved, network byte order.
                if (_serverCamera != null)
                {
                    recalibrationFrame.CopyFromBuffer(buf, _serverCamera.Camera.Interleave, _serverCamera.Camera.ByteOrder);
                }
                else
                {
                    recalibrationFrame.CopyFromBuffer(buf, Interleave.Line, ByteOrder.Network);
                }

                // Copy a row to a temporary array
                for (var i = 0; i < ImageWidth; i++)
                {
                    recalibrationTempArray[i] = (short)recalibrationFrame[0, recalibrationMatrix[i]];
                }
                // Write the temporary array back to the frame
                for (var i = 0; i < ImageWidth; i++)
                {
                    recalibrationFrame[0,i] = recalibrationTempArray[i];
                }
                // Writes the whole reordered frame back into the buffer, so the callback sees the
                // corrected pixels.
                recalibrationFrame.WriteToBufferInRowMajorFormat(buf.PixelData.Data, 0, 0, buf.PixelData.DataSize);
                
                // The buffer is given back to the reader only after OnFrame returns, so a callback
                // that keeps data must copy it during the call.
                callback.OnFrame(buf, _dataReaderClient.QueueSize);
                _expectedFrame = buf.FrameNumber + 1;

                _dataReaderClient.Return(buf);
            }
        }

        public override void PostCaptureFrames()
        {
            if (CameraPushesFrames)
            {
                // Blocks until the push loop has finished.
                _pushTask.WaitFinished();
            }
        }

        public override void OpenShutter()
        {
            // Only forwarded in simulation, and only when a reference is in use.
            if (_serverCamera != null && HasReference)
            {
                _serverCamera.Camera.OpenShutter();
            }
        }

        public override void CloseShutter()
        {
            if (_serverCamera != null && HasReference)
            {
                _serverCamera.Camera.CloseShutter();
            }
        }

        public override string RgbBands
        {
            // With a simulated server, its RGB bands override the stored value; the setter always
            // writes the stored value.
            get => _serverCamera == null ? base.RgbBands : _serverCamera.Camera.RgbBands;
            set => base.RgbBands = value;
        }

        // Parameters
        // - get

        public override int ImageWidth
        {
            get
            {
                // Half of the reported value, for example 1024 gives 512. The result is cached
                // until BinningSpatial is set.
                _lineWidth ??= new(_commandClient.GetValueInt(CommandPacket.CommandType.ImageWidth) / 2);
                return _lineWidth.Value;
            }
        }

        public override bool Streaming
        {
            // Round trip to the device on every read; only 1 counts as streaming.
            get => _commandClient.GetValueInt(CommandPacket.CommandType.Streaming) == 1;
            set
            {
                if (value)
                {
                    _commandClient.SetValue(CommandPacket.CommandType.Streaming, (byte)1);
                }
                else
                {
                    _commandClient.SetValue(CommandPacket.CommandType.Streaming, (byte)0);
                }
            }
        }

        /// <summary>
        /// Two rows per line, one for each band named in Wavelengths.
        /// </summary>
        public override int ImageHeight => 2;

        public override DataSize DataSize => DataSize.BYTES_2;

        public override string Wavelengths => "LE;HE";
        
        public override float MaxSignal => 65535.0f;

        public override float FrameRate
        {
            // Derived from integration time, for example 2000 gives 500.
            get => 1000000 / IntegrationTime;
            set
            {
            }
        }

        public override int BinningSpatial
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.PixelBinning);
            set
            {
                // The value is cast to a byte, so it keeps only the low eight bits. The width
                // cache is cleared so the next ImageWidth read queries the device.
                _commandClient.SetValue(CommandPacket.CommandType.PixelBinning, (byte)value);
                _lineWidth = null;
            }
        }

        public int TestPattern
        {
            get =>_commandClient.GetValueInt(CommandPacket.CommandType.TestPatternStatus);
            // Like the integer setters below, the value is cast to byte, so 256 is sent as 0.
            set => _commandClient.SetValue(CommandPacket.CommandType.TestPatternStatus,(byte) value);
        }

        public int OperationMode
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.OperationMode);
            set => _commandClient.SetValue(CommandPacket.CommandType.OperationMode, (byte) value);
        }

        public int PixelPosition
        {
            get =>_commandClient.GetValueInt(CommandPacket.CommandType.PixelPosition);
            set => _commandClient.SetValue(CommandPacket.CommandType.PixelPosition,(byte) value);
        }

        public int StampParityCheckMode
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.ParityCheckMode);
            set => _commandClient.SetValue(CommandPacket.CommandType.ParityCheckMode,(byte) value);
        }

        public byte PixelOrderMode
        {
            get => (byte)_commandClient.GetValueInt(CommandPacket.CommandType.PixelOrderMode);
            set => _commandClient.SetValue(CommandPacket.CommandType.PixelOrderMode,value);
        }

        public byte EnergyMode
        {
            get => (byte)_commandClient.GetValueInt(CommandPacket.CommandType.EnergyMode);
            set => _commandClient.SetValue(CommandPacket.CommandType.EnergyMode,value);
        }

        public byte CameraLinkDataFormat
        {
            get => (byte)_commandClient.GetValueInt(CommandPacket.CommandType.CameraLinkDataFormat);
            set => _commandClient.SetValue(CommandPacket.CommandType.CameraLinkDataFormat,value);
        }

        public int XGCUType
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.XGCUType);
            set => _commandClient.SetValue(CommandPacket.CommandType.XGCUType,(byte) value);
        }

        public short OffsetDelay
        {
            // Read and written as a 16-bit value, unlike the byte-sized parameters.
            get => _commandClient.GetValueShort(CommandPacket.CommandType.OffsetDelay);
            set => _commandClient.SetValue(CommandPacket.CommandType.OffsetDelay,value);
        }

        public bool GainCorrection
        {
            // Boolean parameters are sent as 1 or 0, and only a read of exactly 1 counts as true.
            get => _commandClient.GetValueInt(CommandPacket.CommandType.GainCorrection) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.GainCorrection, (byte)(value ? 1 : 0));
        }

        public bool PDCCorrection
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.PCDCorrection) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.PCDCorrection, (byte)(value ? 1 : 0));
        }
        public bool OffsetCorrecting
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.OffsetCorrection) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.OffsetCorrection, (byte)(value ? 1 : 0));
        }
        public bool BaselineCorrecting
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.BaselineCorrection) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.BaselineCorrection, (byte)(value ? 1 : 0));
        }
        public bool ExternalLineTriggerStatus
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.ExternalLineTrigger) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.ExternalLineTrigger, (byte)(value ? 1 : 0));
        }
        public bool LedLight
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.LedLight) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.LedLight, (byte)(value ? 1 : 0));
        }

        public bool OffsetDelayMode
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.OffsetDelayMode) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.OffsetDelayMode, (byte)(value ? 1 : 0));
        }
        public bool EthernetLedLight
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.EthernetLed) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.EthernetLed, (byte)(value ? 1 : 0));
        }

        public bool ExternalFrameTriggerStatus
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.ExternalFrameTrigger) == 1;
            set => _commandClient.SetValue(CommandPacket.CommandType.ExternalFrameTrigger, (byte)(value ? 1 : 0));
        }
        public int LineAveraging
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.LineAveraging);
            set => _commandClient.SetValue(CommandPacket.CommandType.LineAveraging, (byte)value);
        }
        public int OutputScale
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.OutputScale);
            set => _commandClient.SetValue(CommandPacket.CommandType.OutputScale, (byte)value);
        }
        public int OffsetAveraging
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.OffsetAveraging);
            set => _commandClient.SetValue(CommandPacket.CommandType.OffsetAveraging, (byte)value);
        }
        public int DmTestMode
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.DmTestMode);
            set => _commandClient.SetValue(CommandPacket.CommandType.DmTestMode, (byte)value);
        }
        
        // - set
        
        public int HeartBeatInterval
        {
            get => _commandClient.GetValueInt(CommandPacket.CommandType.HeartBeatInterval);
            // Byte-sized on the wire; Initialize uses 1 and 60.
            set => _commandClient.SetValue(CommandPacket.CommandType.HeartBeatInterval, (byte)value);
        }

        public void InitiateWithDefaultParameters()
        {
            // A single command with no value that asks the device to apply its default parameters.
            _commandClient.SendToServer(
                CommandPacket.Create(CommandPacket.CommandType.DefaultMainFlashParameters));
        }

        public override float IntegrationTime
        {
            get
            {
                // Cached after the first read, so repeated FrameRate reads do not query the
                // device.
                _integrationTime ??= new IntegrationTime(_commandClient.GetValueInt(CommandPacket.CommandType.IntegrationTime));
                return _integrationTime.Value;
            }
            set
            {
                // The float is truncated to int, for example 1234.7 is sent as 1234, and the cache
                // is cleared so the next read fetches the applied value.
                _commandClient.SetValue(CommandPacket.CommandType.IntegrationTime, (int)value);
                _integrationTime = null;
            }
        }

        /// <summary>
        /// Not cached: each read queries the device.
        /// </summary>
        public string ProductInformation => _commandClient.GetValueString(CommandPacket.CommandType.ProductInformation);

        /// <summary>
        /// Plain storage filled by SetCalibrationValues. Only the dynamic calibration interface
        /// reads these; nothing here sends them to the camera.
        /// </summary>
        public bool DynCalEnable { get; set; }
        public int DynCalLines { get; set; }
        public float DynCalThreshold { get; set; }
        public int DynCalNbBlockSaved { get; set; }

        /// <summary>
        /// Empty string when no ContinuousCalibration instance exists.
        /// </summary>
        public string SaveDynamicCalibration => ContinuousCalibration.Instance?.SaveReference() ?? "";
        
        // measurement handling for simulation and GUI-tests.
        public override void OnTakeWhiteReference()
        {
            if (_serverCamera != null && HasReference)
            {
                _serverCamera.Camera.OnTakeWhiteReference();
            }
        }

        public override void OnWhiteReferenceTaken()
        {
            if (_serverCamera != null && HasReference)
            {
                _serverCamera.Camera.OnWhiteReferenceTaken();
            }
        }

        public StateType State {
            // Idle when no simulated server exists; otherwise the simulator's own state.
            get => ((SimulatorCamera)_serverCamera?.Camera)?.State ?? StateType.Idle;
            set 
            {
                if (_serverCamera != null) {
                    ((SimulatorCamera)_serverCamera.Camera).State = value;
                }
            }
        }

        /// <summary>
        /// Adds no camera-specific metadata.
        /// </summary>
        public override void AddSpecificProperties(MetaDictionary dictionary)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless. Stop runs only on explicit disposal,
            // and the base class is disposed in every case.
            if (!_isDisposed)
            {
                _isDisposed = true;
                if (disposing)
                {
                    Stop();
                }
            }
            base.Dispose(disposing);
        }
    }
}
