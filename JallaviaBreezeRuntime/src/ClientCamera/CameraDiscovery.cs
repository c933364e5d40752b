/*
 * Listens once for a UDP discovery datagram and turns it into a DiscoveryMessage. The constructor
 * binds to DiscoveryPort on all interfaces, so that port must be free. Start waits up to ten
 * seconds for the datagram. On any failure it logs the error, disposes the socket and returns
 * null.
 */
using System;
using System.Net;
using System.Text;
using NLog;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;

namespace Jallavia.Breeze.Runtime.ClientCamera;

public class CameraDiscovery : IDisposable
{
    /// <summary>
    /// Static and writable, so a new value affects only instances constructed afterwards.
    /// </summary>
    public static int DiscoveryPort = 54546;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly UdpUser _udpClient;

    public CameraDiscovery()
    {
        _udpClient = new UdpUser(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        Logger.Debug($"Searching discovery message on {_udpClient.EndPoint}");
        _udpClient.Client.Bind(_udpClient.EndPoint);
    }

    public DiscoveryMessage Start()
    {
        try
        {
            // Blocking call.
            var data = _udpClient.Receive(TimeSpan.FromSeconds(10));
            return DiscoveryMessage.FromJson(Encoding.ASCII.GetString(data));
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }

        Dispose();
        return null;
    }

    public void Dispose()
    {
        _udpClient?.Dispose();
    }
}
