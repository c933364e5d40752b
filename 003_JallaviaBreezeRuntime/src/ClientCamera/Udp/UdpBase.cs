using System.Net;
using System.Net.Sockets;

namespace Jallavia.Breeze.Runtime.ClientCamera.Udp;

public abstract class UdpBase : UdpClient
{
    protected static readonly IPAddress MultiCastAddress = IPAddress.Parse("239.255.31.251");

    public void JoinMulti(IPAddress multiCastAddress)
    {
        JoinMulticastGroup(multiCastAddress);
    }
}
