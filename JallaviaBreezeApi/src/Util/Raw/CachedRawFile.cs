using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// A raw file that was just written: its frames and header are kept in memory, so they are not
/// read back from disk.
/// </summary>
public class CachedRawFile : RawFile
{
    public CachedRawFile(List<RawFrame> frames, RawHeader header) : base(frames, header)
    {
    }
}
