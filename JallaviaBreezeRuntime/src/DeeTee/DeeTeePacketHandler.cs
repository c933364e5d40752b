/*
 * Rebuilds pixel lines from stream datagrams: a header datagram resets the line and records the
 * expected line size, and data datagrams append payload until the line holds exactly that many
 * bytes.
 */
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.DeeTee;

public class DeeTeePacketHandler
{
    private int lineSize;
    private long frameNumber;

    public bool Handle(PixelLineWithTimestamp pixelLine, byte[] packet, int size)
    {
        //Header should be BC BC
        if (size >= 8 && packet[0] == 0xBC && packet[1] == 0xBC)
        {
            //Header type.
            var isHeader = packet[5] == 0x00;
            //Data size.
            var dataSize = packet[6..8].ToShortBigEndian();
            if (isHeader)
            {
                pixelLine.Reset();
                if (size < 16)
                {
                    return false;
                }
                // The frame number counts the header datagrams seen here; the frame number field
                // inside the header is not read.
                pixelLine.FrameNumber = ++frameNumber;
                //Line size.
                lineSize = packet[12..16].ToIntBigEndian();
                return false;
            }

            //Data packet.
            var payloadSize = Math.Max(0, Math.Min((int)dataSize, size - 8));
            pixelLine.PixelData.Append(packet, 8,
                Math.Min(pixelLine.PixelData.Available, payloadSize));
            if (pixelLine.PixelData.Length == lineSize)
            {
                pixelLine.InTime = PrecisionTime.UtcTicks;
                return true;
            }

            return false;
        }

        pixelLine.Reset();
        return false;
    }
}
