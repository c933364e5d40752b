/*
 * Broadcast request packet. The string constructor rejects input whose CRC field (the eight hex
 * digits before the trailing end marker) differs from the recomputed Crc; the byte constructor
 * checks nothing.
 */
namespace Jallavia.Breeze.Runtime.DeeTee.Packet;

public class BroadcastPacket : DeeTeePacket
{
    public BroadcastPacket(string data = "BCBC0102000018D81EC2FCFC") : base(data)
    {
        if (data.Substring(data.Length - 12, 8) != Crc)
        {
            throw new ArgumentException("CRC mismatch");
        }
    }

    public BroadcastPacket(byte[] data) : base(data)
    {
    }
}
