/*
 * Feeds a camera data reader from a UDP multicast stream. It joins the group on server connect,
 * reads datagrams without blocking and passes each one to a PacketHandler that reassembles frames.
 * Any handler error discards the partial frame and resynchronizes.
 */
using System.Net.Sockets;
using NLog;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.ClientCamera
{
    public class StreamClient : DataReaderClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static readonly int JumboSize = 8972;
        public static readonly int StartSequence = 1759330036;

        private UdpUser _udpUser;

        private readonly string _multicastIp;
        private readonly int _streamPort;
        private readonly string _hostIp;
        private readonly PacketHandler _packetHandler;

        public StreamClient(string multicastIp, int streamPort, string hostIp, int dataSize, int bufferSize, Camera camera, int timeoutExceptionMs, Action<Exception> onError) : base(bufferSize, dataSize, camera, timeoutExceptionMs, onError)
        {
            Logger.Debug($"Connecting to stream server on multicast ip {multicastIp}, port {streamPort}, host ip {hostIp}");
            _multicastIp = multicastIp;
            _streamPort = streamPort;
            _hostIp = hostIp;
            // The header size, metadata limit and timestamp limit given here must agree with what
            // the camera sends, or Handle throws and the stream keeps resynchronizing.
            _packetHandler = new PacketHandler(35, 50, 2, dataSize, headerInfo => { });
        }

        /// <summary>
        /// The receive buffer is 1000 bytes larger than a jumbo datagram, that is 9972 bytes.
        /// </summary>
        protected override int MaxPacketSize() { return JumboSize + 1000; }

        protected override void OnServerConnect()
        {
            _udpUser = UdpUser.ConnectToMultiCast(_multicastIp, _streamPort, _hostIp);
        }

        protected override int Receive(byte[] buffer, int offset, int size)
        {
            // A zero-timeout poll returns at once; 0 tells the caller no datagram is waiting.
            if (!_udpUser.Client.Poll(0, SelectMode.SelectRead))
            {
                return 0; //Don't use USER.Receive
            }
            return _udpUser.Client.Receive(buffer, offset, size, SocketFlags.None);
        }

        protected override bool Handle(PixelLineWithTimestamp pixelLine, byte[] received, int size)
        {
            try
            {
                // On error the partial frame is dropped and false is returned, so no broken line
                // is delivered.
                return _packetHandler.Handle(pixelLine, received, size);
            }
            catch (Exception e)
            {
                Logger.Error($"Handle error: {e.Message}");
                _packetHandler.ReSync();
                return false;
            }
        }

        /// <summary>
        /// Resets both the base reader and the packet handler, so neither keeps bytes from before
        /// the resync.
        /// </summary>
        public override void ReSync()
        {
            base.ReSync();
            _packetHandler.ReSync();
        }
    }
}
