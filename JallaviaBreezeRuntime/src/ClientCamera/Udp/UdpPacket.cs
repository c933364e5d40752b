/*
 * A fixed-size byte buffer with a fill count; Available is the space left.
 */
using System;

namespace Jallavia.Breeze.Runtime.ClientCamera.Udp;

public class UdpPacket {
    public UdpPacket(int size) {
        Buffer = new byte[size];
    }

    public int Available => Buffer.Length - Filled;

    public byte[] Buffer;
    public int Filled;
}
