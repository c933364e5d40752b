/*
 * Sending-side UDP socket tied to one destination endpoint, created through two factories: one for
 * the stream target and one for the discovery port. Every send method here except Reply targets
 * that endpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

namespace Jallavia.Breeze.Runtime.ClientCamera.Udp;

public class UdpServer : UdpBase {
    private readonly IPEndPoint _endPoint;

    private UdpServer(IPEndPoint endPoint) {
        _endPoint = endPoint;
    }

    public EndPoint EndPoint => _endPoint;

    public void JoinMultiAndConnect(int packetSize) {
        if (IsMulticast(_endPoint.Address)) {
            JoinMulticastGroup(_endPoint.Address);
        }
        // Not connected: a connected socket streaming to one host fails once that host has no reader yet.
        Client.SendBufferSize = packetSize;
    }


    public void Reply(string message, IPEndPoint endpoint) {
        // ASCII encoding turns any non-ASCII character into '?'.
        byte[] datagram = Encoding.ASCII.GetBytes(message);
        Send(datagram, datagram.Length, endpoint);
    }

    public void BroadcastData(byte[] data) {
        Send(data, data.Length, _endPoint);
    }


    public void MulticastData(byte[] data, int packetSize) {
        // Splits data into packetSize chunks, each sent as its own datagram: 10,000 bytes at 4,000
        // gives 4,000, 4,000 and 2,000.
        for (int startPosition = 0; startPosition < data.Length; startPosition += packetSize) {
            int byteCount = Math.Min(data.Length, startPosition + packetSize) - startPosition;
            byte[] packet = new byte[byteCount];
            Buffer.BlockCopy(data, startPosition, packet, 0, packet.Length);
            MulticastData(packet);
        }
    }


    public void MulticastData(byte[] data) {
        Send(data, data.Length, _endPoint);
    }

    public static UdpServer MulticastAddress(int port, string address) {
        return new UdpServer(new IPEndPoint(IPAddress.Parse(address), port));
    }

    public static UdpServer Discovery(IPAddress iPAddress) {
        return new UdpServer(new IPEndPoint(iPAddress, CameraDiscovery.DiscoveryPort));
    }
}
