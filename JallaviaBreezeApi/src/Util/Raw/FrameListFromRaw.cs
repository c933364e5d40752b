/*
 * Loads all frames of a raw file eagerly into a list, and reads the raw header bytes that come
 * before the frame data. Frames come from FrameIterator with reuseFrame false, so each list entry
 * is its own frame object.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Api.Util.Raw;

public class FrameListFromRaw : List<Breeze.Api.Frames.RawFrame>
{
    public FrameListFromRaw(string rawFile, RawHeader header) : base(ReadFramesFromFile(rawFile, header))
    {
    }

    /// <summary>
    /// The header is located from the raw file path.
    /// </summary>
    public FrameListFromRaw(string rawFile) : this(rawFile, RawHeader.FindByRaw(rawFile))
    {
    }

    private static List<Breeze.Api.Frames.RawFrame> ReadFramesFromFile(string rawFile, RawHeader header)
    {
        var list = new List<Breeze.Api.Frames.RawFrame>();

        foreach (var rawFrame in FrameIterator.ReadFramesIterator(rawFile, header, reuseFrame: false))
        {
            list.AddRange(rawFrame);
        }

        return list;
    }

    public static byte[] ReadRawHeader(string rawFile, RawHeader header)
    {
        // The header offset is used as the number of header bytes at the start of the file.
        int headerOffset = (int) header.HeaderOffset;
        byte[] headerBinary = new byte[headerOffset];
        // An offset of zero returns an empty array without opening the file.
        if (headerOffset > 0)
        {
            using (var fs = new FileStream(rawFile, FileMode.Open, FileAccess.Read))
            {
                int offset = 0;
                int remaining = headerOffset;

                // Read may return fewer bytes than requested, so it repeats until the whole header
                // is filled.
                while (remaining > 0)
                {
                    int bytesRead = fs.Read(headerBinary, offset, remaining);
                    if (bytesRead == 0) // End of the stream - this shouldn't happen if the file is valid
                        throw new IOException("Reached the end of the file before the header was fully read");

                    offset += bytesRead;
                    remaining -= bytesRead;
                }
            }
        }

        return headerBinary;
    }
}
