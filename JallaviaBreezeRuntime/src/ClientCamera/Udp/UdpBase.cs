using System.Net;
using System.Net.Sockets;

namespace Jallavia.Breeze.Runtime.ClientCamera.Udp;

public abstract class UdpBase : UdpClient
{
    public static readonly IPAddress MultiCastAddress = IPAddress.Parse("239.255.31.251");

    /// <summary>The camera stream goes to a multicast group unless a setting points it at one host.</summary>
    public static bool IsMulticast(IPAddress address) => address.GetAddressBytes()[0] is >= 224 and <= 239;

    public void JoinMulti(IPAddress multiCastAddress)
    {
        JoinMulticastGroup(multiCastAddress);
    }
}
