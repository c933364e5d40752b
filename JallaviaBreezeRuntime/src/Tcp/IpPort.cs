namespace Jallavia.Breeze.Runtime.Tcp;

/// <summary>
/// Contains different kind of ports for network communication over TCP
/// </summary>
public static class IpPort
{
    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port.
    /// </summary>
    public const int Any = 0;
}
