/*
 * Receiving-side UDP socket for the camera stream. The public ConnectToMultiCast picks the bind
 * address and group membership for each case. The private overload enlarges the receive buffer,
 * allows address reuse and binds. The stored endpoint then serves as both the bind target and the
 * default peer for sends and receives.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NLog;

namespace Jallavia.Breeze.Runtime.ClientCamera.Udp;

public class UdpUser : UdpBase {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private IPEndPoint _ipEndPoint;

    public UdpUser(IPEndPoint localEp) {
        _ipEndPoint = localEp;
    }

    public UdpUser(string ipAddress, int port) : this(new IPEndPoint(IPAddress.Parse(ipAddress), port)) {
    }

    public static UdpUser ConnectToMultiCast(string multicastIp, int port, string hostIp) {
        // A stream sent to one host is received there without joining a group.
        if (!IsMulticast(IPAddress.Parse(multicastIp))) {
            return ConnectToMultiCast(new IPEndPoint(IPAddress.Parse(multicastIp), port));
        }
        // Loopback host: bind every interface and join the group without naming an interface.
        if (hostIp.Equals("127.0.0.1")) {
            UdpUser udpUserLocal = ConnectToMultiCast(new IPEndPoint(IPAddress.Any, port));
            IPAddress multicastAddress = IPAddress.Parse(multicastIp);
            udpUserLocal.JoinMulti(multicastAddress);
            return udpUserLocal;
        }

        IPAddress ipAddress = IPAddress.Parse(hostIp);
        // Linux binds every interface while other platforms bind the host address. In both cases
        // membership is added on the host's interface.
        UdpUser udpUser =
            ConnectToMultiCast(new IPEndPoint(RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? IPAddress.Any : ipAddress, port));
        udpUser.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
            new MulticastOption(IPAddress.Parse(multicastIp), ipAddress));
        return udpUser;
    }

    internal void Connect() {
        base.Connect(_ipEndPoint);
    }

    private static UdpUser ConnectToMultiCast(IPEndPoint endPoint) {
        UdpUser udpUser = new(endPoint);
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
            try {
                // 2^24 = 16,777,216 bytes. This step is skipped on macOS, and a refusal is logged
                // while the default is kept.
                udpUser.Client.ReceiveBufferSize = (int)Math.Pow(2, 24);
            } catch (Exception ex) {
                Logger.Error(ex, "Cannot set receive buffer size " + ex.Message);
            }
        }

        Logger.Info($"ReceiveBufferSize={udpUser.Client.ReceiveBufferSize}");
        // Reuse is set before Bind so several receivers can share the port. A failed bind is
        // logged and the unbound socket is still returned.
        udpUser.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udpUser.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer,
            udpUser.Client.ReceiveBufferSize);
        try {
            udpUser.Client.Bind(udpUser._ipEndPoint);
        } catch (Exception e) {
            Logger.Error(e, "Failed to bind");
        }

        return udpUser;
    }

    internal void Bind() {
        Client.Bind(_ipEndPoint);
    }

    public int ReceiveFrom(byte[] buffer) {
        // The sender's address replaces only this local copy, so _ipEndPoint is left unchanged.
        EndPoint endPoint = _ipEndPoint;
        return Client.ReceiveFrom(buffer, ref endPoint);
    }

    public int Receive() {
        EndPoint endPoint = _ipEndPoint;
        return Client.ReceiveFrom(Array.Empty<byte>(), ref endPoint);
    }

    public byte[] Receive(TimeSpan timeSpan) {
        IAsyncResult asyncResult = BeginReceive(null, null);
        // A timeout throws. On success EndReceive overwrites _ipEndPoint with the sender, so a
        // later Send(byte[]) goes back to that sender.
        asyncResult.AsyncWaitHandle.WaitOne(timeSpan);
        if (asyncResult.IsCompleted) {
            return EndReceive(asyncResult, ref _ipEndPoint);
        }

        throw new Exception("Timeout reading from UDP endpoint");
    }

    public void Send(byte[] message) {
        Send(message, message.Length, _ipEndPoint);
    }


    public void Send(byte[] message, string hostName, int port) {
        Send(message, message.Length, hostName, port);
    }

    public IPEndPoint EndPoint => _ipEndPoint;
}
