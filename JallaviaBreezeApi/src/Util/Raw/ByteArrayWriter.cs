using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
///     Util for writing byte frames, arrays, etc to files and streams
/// </summary>
public static class ByteArrayWriter
{
    /// <summary>
    ///     This method writes a list of Hardware.Data frames to disk and saves it at the file path specified.
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="frames"></param>
    public static void WriteFrames(string filePath, IList<DataBuffer> frames)
    {
        // Only an empty list is refused; a list holding only null frames still makes an empty
        // file.
        if (frames.Count == 0)
        {
            throw new Exception("Can't write empty raw file");
        }

        using FileStream writer = File.Create(filePath);
        using BinaryWriter outputFile = new(writer);
        foreach (DataBuffer frame in frames)
        {
            if (frame != null)
            {
                // Writes only the valid region of each buffer, starting at DataStart, with frames
                // back to back and no header.
                outputFile.Write(frame.Data, frame.DataStart, frame.DataSize);
            }
        }
    }
}
