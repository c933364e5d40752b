/*
 * Supplies the UDP transport for the generic DataReaderClient. In OnServerConnect the socket is
 * bound to the stream port on all local addresses, so it accepts datagrams from any sender; hostIp
 * is only logged. Each Receive call reads at most one datagram without blocking, and each datagram
 * goes to a DeeTeePacketHandler that reports when a pixel line is complete.
 */
using NLog;
using Jallavia.Breeze.Runtime.ClientCamera;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Hardware.Device.Devices.Cameras;
using System.Net;
using System.Net.Sockets;

namespace Jallavia.Breeze.Runtime.DeeTee;

public class DeeTeeStreamClient : DataReaderClient, IDisposable
{
    private UdpUser? _udpUser;
    private readonly int _streamPort;
    private readonly DeeTeePacketHandler _packetHandler;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public static readonly int JumboSize = 8972;

    public DeeTeeStreamClient(string hostIp, int streamPort, int dataSize, int bufferSize, Camera camera, int timeoutExceptionMs, Action<Exception> onError)
        : base(bufferSize, dataSize, camera, timeoutExceptionMs, onError)
    {
        Logger.Debug($"Connecting to stream server on host ip {hostIp}, port {streamPort}");
        _streamPort = streamPort;
        _packetHandler = new DeeTeePacketHandler();
    }

    protected override int Extra => 0;

    protected override int MaxPacketSize()
    {
        // Allows one 8972-byte jumbo datagram plus 1000 bytes of headroom, 9972 in total.
        return JumboSize + 1000;
    }

    protected override void OnServerConnect()
    {
        _udpUser = new UdpUser(new IPEndPoint(IPAddress.Any, _streamPort));
        _udpUser.Bind();
    }

    protected override int Receive(byte[] buffer, int offset, int size)
    {
        try
        {
            // A zero timeout makes Poll return at once, so 0 is returned when no datagram is
            // waiting, just as it is after a socket error.
            if ( _udpUser.Client.Poll(0, SelectMode.SelectRead))
            {
                return _udpUser.Client.Receive(buffer, offset, size, SocketFlags.None);
            }
            return 0;
        }
        catch (SocketException)
        {
            return 0;
        }
    }

    protected override bool Handle(PixelLineWithTimestamp pixelLine, byte[] received, int size)
    {
        return _packetHandler.Handle(pixelLine, received, size);
    }

    public void Dispose()
    {
        Stop();
        // The socket may be absent if the client never connected, since it is only created in
        // OnServerConnect.
        _udpUser?.Client.Close();
        _udpUser?.Dispose();
    }
}
