/*
 * Simulates a camera on a local TCP port. The constructor binds and listens, seeds a table of
 * device values and builds a two-mode camera configuration. Start runs RunServer on a background
 * task and waits for it to signal that it is listening. RunServer serves one connection at a time
 * and hands each received request to HandleClient. StartSendingData streams synthetic frames while
 * _streaming is set. Stop sets the flags, closes the listener so the blocking Accept aborts, and
 * waits for RunServer's finally block.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device.Util;

using NLog;


namespace Jallavia.Breeze.Runtime.Haip
{
    public partial class HaipServer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ManualResetEvent _startListeningEvent = new ManualResetEvent(false);
        /// <summary>
        /// This starts signalled, so Stop returns at once if the server was never started.
        /// </summary>
        private readonly ManualResetEvent _stoppedListeningEvent = new ManualResetEvent(true);
        private Task _sendingTask;
        private readonly Socket _listener;
        private readonly HaipClient.CamConfig _config;
        /// <summary>
        /// These flags are volatile because Stop writes them on the caller's thread, while the
        /// accept loop and the streaming loop read them on others.
        /// </summary>
        private volatile bool _stopped = false;
        private volatile bool _streaming = false;
        private readonly RateKeeper _rateKeeper;
        /// <summary>
        /// Values are keyed by their GET command. The constructor seeds them, and RunServer and
        /// StartSendingData read them.
        /// </summary>
        private readonly Dictionary<HaipClient.Command, uint> _deviceState = new Dictionary<HaipClient.Command, uint>();

        public HaipServer(string tcpIp="127.0.0.1", int tcpPort = 7892)
        {
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(tcpIp), tcpPort);

            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            _listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

            _listener.Bind(localEndPoint);
            _listener.Listen(10);

            // The selected mode indexes _config.Modes, and only entries 0 and 1 are filled in.
            _deviceState[HaipClient.Command.GET_SELECTEDMODE] = 0;
            _deviceState[HaipClient.Command.GET_INTEGRATIONTIME] = 5;
            _deviceState[HaipClient.Command.GET_HW_GAIN] = 10;
            _deviceState[HaipClient.Command.GET_CAMERA_FPS] = 100;
            _deviceState[HaipClient.Command.GET_NUMBER_OF_READOUTLINES] = 500;
            _deviceState[HaipClient.Command.GET_LOW_CALIBRATION] = 0;

            _config = new HaipClient.CamConfig
            {
                Name = StringHelper.ConvertStringToFixedSizeCharArray("Haip Simulator Camera", 100),
                AvailableModes = 2,
                Modes = new HaipClient.CamConfigMode[12],
            };
            _config.Modes[0] = new HaipClient.CamConfigMode
            {
                Name = StringHelper.ConvertStringToFixedSizeCharArray("Low resolution (10x10)", 100),
                CamMode = 0,
                MaxValue = 1000,
                SpatialPixel = 10,
                SpectralBands = 10,
                SpectralMin = 900,
                SpectralMax = 1700,
                WhitePoint = 0,
                RedChannelBandStd = 0,
                GreenChannelBandStd = 1,
                BlueChannelBandStd = 2,
                MaxFps = 1000,
            };
            _config.Modes[1] = new HaipClient.CamConfigMode
            {
                Name = StringHelper.ConvertStringToFixedSizeCharArray("High resolution (100x100)", 100),
                CamMode = 1,
                MaxValue = 1000,
                SpatialPixel = 100,
                SpectralBands = 100,
                SpectralMin = 900,
                SpectralMax = 1700,
                WhitePoint = 0,
                RedChannelBandStd = 0,
                GreenChannelBandStd = 1,
                BlueChannelBandStd = 2,
                MaxFps = 1000,
            };

            // The rate of 100 is copied at construction, so later changes to GET_CAMERA_FPS in
            // _deviceState do not change the pacing.
            _rateKeeper = new RateKeeper(_deviceState[HaipClient.Command.GET_CAMERA_FPS], targetingAverageFpsOverWholeDuration: true, allowCatchup: true);
        }

        public void Start()
        {
            // The event is reset first, so the wait below sees only the signal from this run of
            // RunServer.
            _startListeningEvent.Reset();

            ExceptionHandlingTask.Run(RunServer);

            // Waits up to 10 seconds for RunServer to reach its loop.
            _startListeningEvent.WaitOrThrow(TimeSpan.FromSeconds(10), "");
        }

        private void RunServer()
        {
            try
            {
                // Stop blocks on this event until the finally block sets it again.
                _stoppedListeningEvent.Reset();

                _startListeningEvent.Set();
                _stopped = false;
                var rnd = new Random();

                while (!_stopped)
                {
                    // Accept blocks, so clients are served one after another. When Stop closes the
                    // listener, Accept throws the SocketException handled at the end of the
                    // method.
                    using (var handler = _listener.Accept())
                    {
                        byte[] buffer = new byte[1024];

                        int received;
                        try
                        {
                            // A single Receive call reads at most 1024 bytes per connection.
                            received = handler.Receive(buffer);
                        }
                        catch (SocketException ex)
                        {
                            Logger.Error(ex);
                            // A failed receive is treated as an empty request, so the connection
                            // is closed without calling HandleClient.
                            received = 0;
                        }

                        if (received > 0)
                        {
                            try
                            {
                                HandleClient(handler, buffer);
                            }
                            catch (ObjectDisposedException ex)
                            {
                                // This is thrown when the socket is closed while receiving data.
                                Logger.Error(ex);
                            }
                            catch (SocketException ex)
                            {
                                Logger.Error(ex);
                            }
                        }

                        // Simple hack to get some data changes in the simulator..
                        _deviceState[HaipClient.Command.GET_NUMBER_OF_READOUTLINES] += (uint)rnd.Next(-1, 2);

                        handler.Close();
                    }
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.OperationAborted or SocketError.Interrupted)
            {
                Logger.Debug("Server listener gracefully interrupted.");
            }
            catch (SocketException ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // Running this in finally releases Stop's wait even when an unexpected socket
                // error ended the loop.
                _listener.Close();
                _stoppedListeningEvent.Set();
            }
        }

        private async Task StartSendingData(Socket handler)
        {
            var streamFlagMessage = new byte[32];
            streamFlagMessage[2] = 7;  // Stream control code
            streamFlagMessage[4] = 1;  // Start

            // The stream-start message goes out before any frame data.
            await handler.SendAsync(streamFlagMessage);

            // The following would normally come in the stream control header, but we'll
            // simplify for simulation purposes.
            var modeData = _config.Modes[_deviceState[HaipClient.Command.GET_SELECTEDMODE]];

            var headerSize = Unsafe.SizeOf<HaipClient.FrameHeader>();
            // Mode 0 gives 10 × 10 × 2 = 200 payload bytes, and mode 1 gives 100 × 100 × 2 =
            // 20000.
            var dataLength = modeData.SpectralBands * modeData.SpatialPixel * sizeof(ushort);
            var imageData = new byte[headerSize + dataLength];
            var imageAsShorts = new short[dataLength / sizeof(short)];

            for (int i = 0; i < imageAsShorts.Length; i++)
            {
                // The ramp is computed once and reused for every frame. With 100 values and
                // MaxValue 1000, i = 50 gives 0.5 × 1000 / 1.2 ≈ 416.7, which truncates to 416,
                // and the last value is 825.
                imageAsShorts[i] = (short)(((double)i / imageAsShorts.Length) * modeData.MaxValue / 1.2);
            }

            var frameCount = 1;

            // The loop ends on Stop, when _streaming is cleared, or after a failed send.
            while (_streaming && !_stopped)
            {
                var header = new HaipClient.FrameHeader
                {
                    FrameCounter = (uint) frameCount++,
                    LostFramesProcessing = 0,
                    LostFramesEthernet = 0,
                    InternalTimestampSec = 0,
                    InternalTimestampUsec = 0,
                    TemperatureCelsius = 25,
                    TemperatureOkay = true,
                    TemperatureFrameCelsius = 26
                };

                // The header overwrites the front of the reused buffer each frame, and only
                // FrameCounter changes between frames.
                MemoryMarshal.Write(imageData.AsSpan(0, headerSize), header);
                // BlockCopy counts in bytes, so dataLength is the correct length here.
                Buffer.BlockCopy(imageAsShorts, 0, imageData, headerSize, dataLength);

                try
                {
                    await handler.SendAsync(imageData);
                }
                catch (SocketException)
                {
                    // Client has likely disconnected. Ignore this and just stop streaming.
                    break;
                }

                // Pauses as needed to hold the configured frame rate between sends.
                _rateKeeper.WaitIfNeeded();
            }
        }

        public void Stop()
        {
            // The flags are set before the listener is closed, so RunServer's loop exits instead
            // of trying to accept again.
            _stopped = true;
            _streaming = false;
            _listener?.Close();

            _stoppedListeningEvent.WaitOrThrow(TimeSpan.FromSeconds(10), "");
        }
    }
}
