using Jallavia.Breeze.Runtime.DeeTee.Packet;
using System.Net;
using System.Net.Sockets;

namespace Jallavia.Breeze.Runtime.DeeTee.ServerCamera;

/// <summary>
/// Answers the first discovery datagram with a fixed acknowledgement, then starts heartbeats.
/// </summary>
public class DeeTeeBroadcastServer : IDisposable
{
    private readonly UdpClient _udpClient;
    private readonly DeeTeeCommandServer deeTeeCommandServer;

    private readonly int sendPort;

    public DeeTeeBroadcastServer(int port, int sendPort, DeeTeeCommandServer deeTeeCommandServer)
    {
        _udpClient = new UdpClient();
        _udpClient.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
        this.deeTeeCommandServer = deeTeeCommandServer;
        this.sendPort = sendPort;
    }
    /// <summary>
    /// async void: exceptions here are not observed by the caller and Start continues immediately.
    /// </summary>
    public async void WaitAndBroadCast() {

        // Any datagram on the port counts as discovery; its content is ignored.
        try
        {
            await _udpClient.ReceiveAsync();
        }
        catch (Exception e) when (e is ObjectDisposedException or SocketException)
        {
            // The socket was closed before any discovery datagram arrived.
            return;
        }

        // Advertises port 3000, which the client binds and the heartbeats go to (the server itself
        // listens on its CommandPort), and stream port 4001 that the simulated camera uses.
        var broadCastAckPacket = new BroadcastAckPacket("FEEDFACE", "127.0.0.1", 3000, 4001);
        var sendBytes = broadCastAckPacket.ToBytes();

        _udpClient.Send(sendBytes, sendBytes.Length, "127.0.0.1", sendPort);

        deeTeeCommandServer.StartHeartBeat();
    }

    public void Dispose()
    {
        _udpClient.Dispose();
    }
}
