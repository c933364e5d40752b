using Jallavia.Hardware.Device.Devices.Cameras;
using CameraRawFrame = Jallavia.Breeze.Api.Frames.RawFrame;

namespace Jallavia.Breeze.Api.RealTime.Frames;

/// <summary>
/// All frames computed from one camera line: the raw, reflectance and absorbance frames, the
/// model frames of the analyses and frames added under an id. Every list that the stack is
/// added to holds it; the last one to let go releases the frames.
/// </summary>
public partial class RtFrameStack
{
    private readonly List<RtModelFrame> _modelFrames = new();
    private readonly Dictionary<string, RtFrame> _frames = new();
    private int _usage;

    public RtFrameStack(CameraRawFrame? cameraFrame)
    {
        CameraFrame = cameraFrame;
    }

    /// <summary>
    /// The line as the camera delivered it; it goes back to its camera pool with ReleaseFrames.
    /// </summary>
    public CameraRawFrame? CameraFrame { get; private set; }

    public PixelLineWithTimestamp PixelLine => CameraFrame!.PixelLine;

    public long FrameNumber => CameraFrame!.FrameNumber;

    /// <summary>
    /// When the camera took the line.
    /// </summary>
    public long UtcTicks => CameraFrame!.UtcTicks;

    public RtFrame? RawFrame { get; set; }
    public RtFrame? ReflectanceFrame { get; set; }
    public RtFrame? AbsorbanceFrame { get; set; }
    public RtFrame? Frame { get; set; }

    public RtFrame? ReferenceOrRawFrame => ReflectanceFrame ?? RawFrame;

    public bool HasModelFrames => _modelFrames.Count > 0;

    public IReadOnlyList<RtModelFrame> ModelFrames => _modelFrames;

    public void AddModelFrame(RtModelFrame modelFrame) => _modelFrames.Add(modelFrame);

    /// <returns>The first model frame added for the uid, or null when there is none.</returns>
    public RtModelFrame? ModelFrame(string uid)
    {
        foreach (var modelFrame in _modelFrames)
        {
            if (modelFrame.Uid == uid)
            {
                return modelFrame;
            }
        }
        return null;
    }

    /// <summary>
    /// Adds a frame under an id, replacing the frame the id had.
    /// </summary>
    public void AddFrame(string id, RtFrame frame) => _frames[id] = frame;

    public RtFrame? GetFrame(string id) => _frames.GetValueOrDefault(id);

    /// <summary>
    /// Each list the stack is added to holds it until the list is cleared.
    /// </summary>
    internal void Lock() => Interlocked.Increment(ref _usage);

    /// <returns>The number of holds left.</returns>
    internal int Unlock() => Interlocked.Decrement(ref _usage);

    /// <summary>
    /// Lets go of one hold and releases the frames when no list holds the stack any more.
    /// </summary>
    public void UnlockAndReleaseIfNoUsage()
    {
        if (Unlock() <= 0)
        {
            ReleaseFrames();
        }
    }

    /// <summary>
    /// Hands every frame back to its pool and empties the stack; a frame that fills several slots
    /// goes back once.
    /// </summary>
    public void ReleaseFrames()
    {
        var released = new List<RtFrame>();
        foreach (var frame in new[] { RawFrame, ReflectanceFrame, AbsorbanceFrame, Frame }
                     .Concat(_modelFrames).Concat(_frames.Values))
        {
            if (frame != null && !released.Any(f => ReferenceEquals(f, frame)))
            {
                released.Add(frame);
                frame.ReleaseIntoPool();
            }
        }

        RawFrame = ReflectanceFrame = AbsorbanceFrame = Frame = null;
        _modelFrames.Clear();
        _frames.Clear();
        CameraFrame?.Reuse();
        CameraFrame = null;
    }

    public class ModelNotFoundException : Exception
    {
        public ModelNotFoundException(string uid) : base($"No model frame for analyse {uid}")
        {
        }
    }
}
