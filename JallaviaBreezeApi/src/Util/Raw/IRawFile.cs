/*
 * Describes a raw data file and its header file, with default members that find the header path,
 * read the raw header bytes, give the file path as text and delete both files.
 */
using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.Util.Raw;

public partial interface IRawFile
{
    string File { get; }

    public string HeaderFile => RawHeader.FindHeaderFileByRaw(File);

    RawHeader ReadHeader();

    List<Breeze.Api.Frames.RawFrame> ReadFrames();

    IEnumerable<List<Breeze.Api.Frames.RawFrame>> ReadFramesIterator(int chunks = 1, int[] bands = null, long frameOffset = 0);

    public byte[] ReadRawHeader()
    {
        // Parses the header again on each call to learn the header offset.
        return FrameListFromRaw.ReadRawHeader(File, ReadHeader());
    }

    void CleanUp();

    public string ToString()
    {
        return File;
    }

    public static void Delete(IRawFile file)
    {
        System.IO.File.Delete(file.File);
        System.IO.File.Delete(file.HeaderFile);
    }
}
