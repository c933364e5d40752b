/*
 * Combines several cameras into one Camera that scans as a unit. Each wrapped camera feeds its own
 * CameraFrameQueue on a background task. That queue copies each line into a pooled RawFrame and,
 * when frame rates differ, repeats or skips frames so every queue yields one frame per output
 * line. Capture takes one frame from each queue in camera order and lets the mode-specific
 * subclass merge them into a shared output buffer. It then hands the frames back to their pools
 * and passes that buffer to the caller's action. StopCapture completes the queues, which ends the
 * capture loop, and most settings are read from the first camera and written to all of them.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.MultiCamera;

public abstract partial class MultiCamera : Camera
{
    /// <summary>
    /// First camera in the list; it supplies the shared read-only settings (shutter, temperature,
    /// data size, interleave, frame number) and the header fields of every merged line.
    /// </summary>
    public readonly Camera Camera1;
    public readonly List<Camera> Cameras;
    public readonly MotorDriver Motor;
    public readonly MultiCameraMode Mode;
    private readonly float _maxOffsetDiff;
    /// <summary>
    /// One slot per camera, reused on every output line; slot j always holds the frame just taken
    /// from _cameraFrameQueues[j].
    /// </summary>
    private readonly RawFrame[] rawFrames;
    /// <summary>
    /// Output line handed to the capture action; the Parallel and Scale subclasses allocate its
    /// buffer once in their constructors, and each merge writes into that same buffer.
    /// </summary>
    private Jallavia.Hardware.Device.Devices.Cameras.PixelLineWithTimestamp _baseFrame;

    /// <summary>
    /// Several names share a value: NONE with None, LineScanners with SeparateFiles, and Sequential
    /// and Successive with Sequentiel, so Equals treats each alias as its mode.
    /// </summary>
    public enum MultiCameraMode
    {
        None,
        NONE = None,
        Parallel,
        ScaleUp,
        ScaleDown,
        Single,
        SeparateFiles,
        LineScanners = SeparateFiles,
        Sequentiel,
        Sequential = Sequentiel,
        Successive = Sequentiel
    }

    /// <summary>
    /// Every mode other than None and Single counts as multi, including SeparateFiles and
    /// Sequentiel.
    /// </summary>
    public static bool IsMulti(MultiCameraMode mode) => !IsSingle(mode);
    /// <summary>
    /// Merged modes produce one combined line; SeparateFiles (alias LineScanners) is multi but not
    /// merged.
    /// </summary>
    public static bool IsMerged(MultiCameraMode mode) => !IsSingle(mode) && !mode.Equals(MultiCameraMode.SeparateFiles);
    public static bool IsSingle(MultiCameraMode mode) => mode.Equals(MultiCameraMode.None) || mode.Equals(MultiCameraMode.Single);

    /// <summary>
    /// Called once per output line with one frame per camera, in Cameras order; an override writes
    /// the combined pixels into _baseFrame's buffer before the frames go back to their pools.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected abstract void MergeFramesAccordingToStrategy(RawFrame[] frames);

    /// <summary>
    /// Private, so only the nested subclasses can build one; cameras[0] makes an empty list throw.
    /// </summary>
    private MultiCamera(List<Camera> cameras, MotorDriver motor, MultiCameraMode mode)
    {
        Cameras = cameras;
        Motor = motor;
        Mode = mode;
        Camera1 = cameras[0];

        // Target line width every queue sizes its frames for; cameras 640 and 1024 pixels wide
        // give 1664 in Parallel, 640 in ScaleDown and 1024 in ScaleUp. Other modes throw here,
        // though Create rejects them before this point.
        var imageWidth = mode switch
        {
            MultiCameraMode.Parallel => Cameras.Sum(c => c.ImageWidth),
            MultiCameraMode.ScaleDown => Cameras.Min(c => c.ImageWidth),
            MultiCameraMode.ScaleUp => Cameras.Max(c => c.ImageWidth),
            MultiCameraMode.SeparateFiles => 0,
            _ => throw new ArgumentException("Invalid multi camera mode")
        };

        // Largest offset gap over all camera pairs; offsets 0, 2 and 5 give 5. With a single
        // camera there are no pairs, and Max on the empty sequence throws
        // InvalidOperationException.
        _maxOffsetDiff = Cameras
            .SelectMany((firstCamera, index) => Cameras.Skip(index + 1),
                (firstCamera, secondCamera) => Math.Abs(firstCamera.Offset - secondCamera.Offset))
            .Max();

        // Queues are added in Cameras order, so _cameraFrameQueues[j] serves Cameras[j]; the list
        // already exists because field initializers run before the constructor body.
        Cameras.ForEach(c =>
        {
            // The rate partner is picked by CameraId, wrapping to index 0 after the last; with two
            // cameras of ids 0 and 1, each is compared with the other.
            var otherCamera = Cameras[(c.CameraId + 1) % Cameras.Count];
            var queue = new CameraFrameQueue(c, otherCamera.FrameRate, imageWidth, mode);
            _cameraFrameQueues.Add(queue);
        });

        rawFrames = new RawFrame[Cameras.Count];
    }

    public override string GetName => "Multi Camera: " + string.Join(" + ", Cameras.Select(c => c.GetName));
    public override string GetCameraType => "Multi Camera: " + string.Join(" + ", Cameras.Select(c => c.GetCameraType));
    public override bool Shutter => Camera1.Shutter;
    public override float Temperature => Camera1.Temperature;
    public override DataSize DataSize => Camera1.DataSize;
    public override Interleave Interleave => Camera1.Interleave;

    public override string RgbBands
    {
        get => Camera1.RgbBands;
        set => Camera1.RgbBands = value;
    }

    /// <summary>
    /// True when all cameras report the same type, ignoring case.
    /// </summary>
    public bool EqualType => Cameras.Select(c => c.GetCameraType.ToLowerInvariant()).Distinct().Count() == 1;

    public override float IntegrationTime
    {
        get => Camera1.IntegrationTime;
        // Writes go to every camera while reads come from Camera1 alone.
        set => Cameras.ForEach(c => c.IntegrationTime = value);
    }

    public override float FrameRate
    {
        get => Camera1.FrameRate;
        set => Cameras.ForEach(c => c.FrameRate = value);
    }

    /// <summary>
    /// Takes the largest MaxSignal of all cameras rather than Camera1's.
    /// </summary>
    public override float MaxSignal => Cameras.Max(c => c.MaxSignal);

    /// <summary>
    /// Camera whose field of view the whole unit reports; the Scale subclass swaps in the camera
    /// whose width it scales to.
    /// </summary>
    protected virtual Camera ReferenceCamera => Camera1;
    public override float FieldOfView => ReferenceCamera.FieldOfView;

    public override void CloseShutter() => Cameras.ForEach(c => c.CloseShutter());

    public override void OnTakeWhiteReference() => Cameras.ForEach(c => c.OnTakeWhiteReference());

    public override void OnWhiteReferenceTaken() => Cameras.ForEach(c => c.OnWhiteReferenceTaken());

    /// <summary>
    /// True only once every camera has a reference.
    /// </summary>
    public override bool HasReference => Cameras.All(c => c.HasReference);

    protected override void Dispose(bool freeManagedObjectsAlso)
    {
    }

    public override void Initialize(CommandArgs arguments)
    {
    }

    public override long FrameNumber
    {
        get => Camera1.FrameNumber;
        set => Cameras.ForEach(c => c.FrameNumber = value);
    }

    public override void WaitUntilIgnoredFrames() => Cameras.ForEach(c => c.WaitUntilIgnoredFrames());

    public override void WaitWhileCapturing(CancellationToken? token = null) => Cameras.ForEach(c => c.WaitWhileCapturing(token));

    public override void OpenShutter() => Cameras.ForEach(c => c.OpenShutter());

    public override void SetMotorForScan(MotorDriver motor) => Cameras.ForEach(c => c.SetMotorForScan(motor));

    public override void PreCaptureWarmup() => Cameras.ForEach(c => c.PreCaptureWarmup());

    public override void PreCaptureFrames() => Cameras.ForEach(c => c.PreCaptureFrames());

    public override void CaptureFrame() => Cameras.ForEach(c => c.CaptureFrame());

    public override void StopCapture(CancellationToken? token = null)
    {
        // Order matters: cameras stop first, then completing the queues makes a blocked Take in
        // Capture throw InvalidOperationException, ending that loop, and only then does the base
        // class run its own stop.
        Cameras.ForEach(c => c.StopCapture());
        _cameraFrameQueues.ForEach(q => q.CleanUp());
        base.StopCapture(token);
    }

    public override void SynchronizeWithMotor(MotorDriver motor, float motorPosition)
    {
        // Equal offsets on all cameras: one wait on the reference camera is enough, after which
        // every camera toggles its ignore-frames state together.
        if (_maxOffsetDiff == 0.0f)
        {
            ReferenceCamera.WaitForCameraToReachStartPosition(motor, motorPosition + ReferenceCamera.Offset);
            Cameras.ForEach(c => c.ToggleIgnoreFrames());
        }
        else
        {
            // Different offsets: each camera waits for its own position (motorPosition plus its
            // offset) on a separate task, and this method returns without awaiting those tasks.
            Cameras.ForEach(c => Task.Run(() => c.SynchronizeWithMotor(motor, motorPosition + c.Offset)));
        }
    }

    /// <summary>
    /// One queue per camera, index-aligned with Cameras and filled by the constructor.
    /// </summary>
    public readonly List<CameraFrameQueue> _cameraFrameQueues = [];

    public override void Capture(Action<PixelLineWithTimestamp> action, int frameCount, bool ignoreFrames, bool isReferenceCapture)
    {
        // Each queue runs its camera's capture on its own task, producing frames while this thread
        // consumes them.
        _cameraFrameQueues.ForEach(q => Task.Run(() => q.Capture(ignoreFrames, frameCount)));

        // -1 means capture until ShouldStopCapture turns true or the queues are completed.
        var numberOfFrames = frameCount == -1 ? int.MaxValue : frameCount;

        // An InvalidOperationException from Take, raised once CleanUp has completed an empty
        // queue, ends the loop without error.
        try
        {
            for (var i = 0; !ShouldStopCapture && numberOfFrames > i; i++)
            {
                // Blocks until every camera has a frame for this line; with Duplicate or Reduce
                // queues, one Take may return a repeated frame or skip frames.
                for (var j = 0; j < rawFrames.Length; j++)
                {
                    rawFrames[j] = _cameraFrameQueues[j].Take();
                }

                // Header fields come from the first camera's frame only; the pixel data comes from
                // the merge.
                var frame1 = rawFrames[0];
                _baseFrame.FrameNumber = frame1.PixelLine.FrameNumber;
                _baseFrame.InTime = frame1.PixelLine.InTime;
                _baseFrame.CameraDeltaToPreviousFrame = frame1.PixelLine.CameraDeltaToPreviousFrame;
                _baseFrame.CameraProcessTime = frame1.PixelLine.CameraProcessTime;

                MergeFramesAccordingToStrategy(rawFrames);

                // Frames go back to their pools once the merge has copied them into _baseFrame and
                // before the action runs; a queue keeps back the frame it still holds.
                for (var j = 0; j < rawFrames.Length; j++)
                {
                    _cameraFrameQueues[j].Return(rawFrames[j]);
                }

                // _baseFrame is reused for every line, and the next merge writes into the same
                // buffer.
                action.Invoke(_baseFrame);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    public override void PostCaptureFrames() => Cameras.ForEach(c => c.PostCaptureFrames());

    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add("MultiCameraMode", Mode.ToString());

        // Per-camera keys are numbered from 1 in list order, e.g. Camera1FrameRate,
        // Camera2FrameRate.
        var index = 1;
        Cameras.ForEach(c => AddProperties(dictionary, c, $"Camera{index++}"));
    }

    /// <summary>
    /// Prefixes each key with the given name; the reflectance target entry is added only when a
    /// target and its file are both set.
    /// </summary>
    private static void AddProperties(MetaDictionary dictionary, Camera camera, string name)
    {
        dictionary.Add($"{name}MaxSignal", camera.MaxSignal);
        dictionary.Add($"{name}FrameRate", camera.FrameRate);
        dictionary.Add($"{name}Wavelength", camera.ImageHeight);
        dictionary.Add($"{name}IntegrationTime", camera.IntegrationTime);
        dictionary.Add($"{name}CameraName", camera.GetName);
        dictionary.Add($"{name}Type", camera.GetCameraType);
        dictionary.Add($"{name}PixelsPerLine", camera.ImageWidth);
        dictionary.Add($"{name}FieldOfView", camera.FieldOfView);
        dictionary.Add($"{name}RgbBands", camera.RgbBands);

        var reflectanceTarget = camera.ReflectanceTarget;
        if (reflectanceTarget is not null && reflectanceTarget.File is not null)
        {
            dictionary.Add($"{name}ReflectanceTarget", reflectanceTarget.File);
        }
    }

    /// <summary>
    /// Places the cameras' lines side by side; all cameras must have the same band count, and the
    /// output width is the sum of their widths.
    /// </summary>
    public class MultiCameraParallel : MultiCamera
    {
        public MultiCameraParallel(List<Camera> cameras, MotorDriver motor = null) : base(cameras, motor, MultiCameraMode.Parallel)
        {
            var height = Camera1.ImageHeight;
            foreach (var camera in cameras)
            {
                if (camera.ImageHeight != height)
                {
                    throw new Exception($"Parallel mode: All cameras must have the same number of bands. Camera {camera.GetName} has {camera.ImageHeight} bands, which is not equal to {height} bands of the first camera.");
                }
            }

            ImageWidth = cameras.Sum(c => c.ImageWidth);
            {
                // Output buffer sized width × bands × DataSize; cameras 640 and 1024 wide with 224
                // bands and DataSize 2 need 1664 × 224 × 2 = 745,472 bytes.
                var bytes = new byte[ImageWidth * Camera1.ImageHeight * (int)Camera1.DataSize];
                _baseFrame = new PixelLineWithTimestamp(new DataBuffer(ref bytes));
            }
        }

        public override int ImageWidth { get; }
        public override int ImageHeight => Camera1.ImageHeight;
        public override string Wavelengths => Camera1.Wavelengths;

        /// <summary>
        /// Camera 0's frame drives the merge, with the rest passed as side frames in camera order.
        /// </summary>
        protected override void MergeFramesAccordingToStrategy(RawFrame[] frames)
        {
            var mainFrame = frames[0];
            var sideFrames = frames[1..];
            var baseData = _baseFrame.PixelData.Data;
            mainFrame.MergeParallel(sideFrames, baseData, ImageHeight);
        }
    }

    /// <summary>
    /// Stacks the cameras' bands into one line at the width of the narrowest (ScaleDown) or widest
    /// (ScaleUp) camera; any strategy other than ScaleDown maps to ScaleUp mode.
    /// </summary>
    public class MultiCameraScale : MultiCamera
    {
        private readonly RawFrame.CombinationStrategy _strategy;
        private readonly Camera _referenceCamera;

        public MultiCameraScale(List<Camera> cameras, RawFrame.CombinationStrategy strategy, MotorDriver motor = null)
            : base(cameras, motor, strategy == RawFrame.CombinationStrategy.ScaleDown ? MultiCameraMode.ScaleDown : MultiCameraMode.ScaleUp)
        {
            _strategy = strategy;
            _referenceCamera = GetReferenceCamera(cameras, strategy);
            var width = _referenceCamera.ImageWidth;
            // Band counts add up, e.g. 224 and 272 bands give 496 rows per line.
            var height = cameras.Sum(c => c.ImageHeight);

            // Wavelength lists are joined with ';' in camera order, one segment per camera.
            var wl = new StringBuilder();
            foreach (var camera in cameras)
            {
                if (wl.Length > 0)
                {
                    wl.Append(';');
                }

                wl.Append(camera.Wavelengths);
            }

            Wavelengths = wl.ToString();
            ImageHeight = height;
            ImageWidth = width;
            {
                var bytes = new byte[width * height * (int)Camera1.DataSize];
                _baseFrame = new PixelLineWithTimestamp(new DataBuffer(ref bytes));
            }
        }

        public override int ImageWidth { get; }
        public override int ImageHeight { get; }
        public override string Wavelengths { get; }

        protected override void MergeFramesAccordingToStrategy(RawFrame[] frames)
        {
            var mainFrame = frames[0];
            var sideFrames = frames[1..];
            var baseData = _baseFrame.PixelData.Data;
            mainFrame.CombineIntoFrame(sideFrames, baseData, ImageWidth, _strategy);
        }

        /// <summary>
        /// MinBy and MaxBy return the first camera on a width tie.
        /// </summary>
        private static Camera GetReferenceCamera(List<Camera> cameras, RawFrame.CombinationStrategy strategy)
        {
            return strategy == RawFrame.CombinationStrategy.ScaleDown
                ? cameras.MinBy(c => c.ImageWidth)
                : cameras.MaxBy(c => c.ImageWidth);
        }

        /// <summary>
        /// Field of view and motor synchronization on equal offsets use this width-defining camera
        /// instead of Camera1.
        /// </summary>
        protected override Camera ReferenceCamera => _referenceCamera;
    }

    /// <summary>
    /// Keeps cameras apart: the merge does nothing, and the reported width is that of the widest
    /// camera.
    /// </summary>
    public class MultiCameraSeparateFiles : MultiCamera
    {
        public MultiCameraSeparateFiles(List<Camera> cameras, MotorDriver motor = null) : base(cameras, motor, MultiCameraMode.SeparateFiles)
        {
            ImageWidth = cameras.Max(c => c.ImageWidth);
        }

        public override int ImageWidth { get; }
        public override int ImageHeight { get; }
        public override string Wavelengths => Camera1.Wavelengths;

        protected override void MergeFramesAccordingToStrategy(RawFrame[] frames)
        {
        }
    }

    /// <summary>
    /// Producer-consumer bridge for one camera: the camera's capture callback fills a blocking
    /// queue from a pool of reusable frames. Take hands those frames to the merge loop, matched to
    /// a partner camera's frame rate.
    /// </summary>
    public class CameraFrameQueue
    {
        /// <summary>
        /// Normal passes frames through; Duplicate serves each frame several times for a slower,
        /// narrower camera in ScaleUp; Reduce drops frames from a faster, wider camera in
        /// ScaleDown.
        /// </summary>
        public enum TakeMode
        {
            Normal,
            Duplicate,
            Reduce,
        }

        /// <summary>
        /// Pool of ten preallocated frames; GetFrame dequeues from it or creates a new one, and
        /// Return and Take put frames back.
        /// </summary>
        private readonly RtConcurrentQueue<RawFrame> _reuseQueue;
        private readonly BlockingCollection<RawFrame> _concurrentQueue = new();
        private readonly Camera _camera;
        private readonly Interleave _interleave;
        private readonly ByteOrder _byteOrder;
        private readonly bool _flipPixels;
        private readonly TakeMode _mode;
        /// <summary>
        /// Ratio between the two rates; stays 0 in Normal mode.
        /// </summary>
        private readonly float _factor;
        /// <summary>
        /// Running fraction that decides when Take moves on to a new frame.
        /// </summary>
        private float _value;
        /// <summary>
        /// Frame Take is still serving; Return skips it so it is not pooled while in use.
        /// </summary>
        private RawFrame _lastFrame;

        public CameraFrameQueue(Camera camera, float otherRate, int imageWidth, MultiCameraMode mode)
        {
            _camera = camera;
            _interleave = camera.Interleave;
            _byteOrder = camera.ByteOrder;
            _flipPixels = camera.FlipPixels;
            var width = camera.ImageWidth;
            // Frames are sized for this camera's own bands and width and are also given the merged
            // line width.
            _reuseQueue = new RtConcurrentQueue<RawFrame>(10, () => RawHelper.CreateFrame(camera.DataSize, new BandCount(camera.ImageHeight), new LineWidth(width), BandNames.FromCamera(camera), imageWidth));
            _reuseQueue.EnsureAtCapacity();

            var rate = camera.FrameRate;
            // Rate matching applies only when the rates differ and the camera's width lies on the
            // side being scaled toward; otherwise the mode stays Normal. In ScaleDown, a 1024-wide
            // camera at 200 Hz beside one at 100 Hz gets Reduce with factor 2.
            if (rate != otherRate)
            {
                if (mode.Equals(MultiCameraMode.ScaleDown) && width > imageWidth)
                {
                    _mode = TakeMode.Reduce;
                    _factor = rate / otherRate;
                }
                else if (mode.Equals(MultiCameraMode.ScaleUp) && width < imageWidth)
                {
                    // A camera at 50 Hz beside one at 200 Hz gets factor 4, so each of its frames
                    // is served four times.
                    _mode = TakeMode.Duplicate;
                    _factor = otherRate / rate;
                    // Starting at -1 makes the first Take land on 0 and fetch a fresh frame.
                    _value = -1.0f;
                }
            }
        }

        public void Capture(bool ignoreFrames, int frameCount)
        {
            // The camera's callback copies each line into a pooled frame and queues it;
            // GetFrameCount scales the requested count, and this capture is never flagged as a
            // reference capture.
            _camera.Capture(l => _concurrentQueue.Add(GetFrame(in _reuseQueue, in l, _interleave, _byteOrder, _flipPixels)), GetFrameCount(frameCount), ignoreFrames, false);
        }

        private int GetFrameCount(int frameCount)
        {
            if (frameCount == -1)
            {
                return -1;
            }

            float factor = 1;
            if (_mode == TakeMode.Reduce)
            {
                factor = _factor;
            }

            // Asks the camera for extra frames so the rate-matching queues never run dry. _factor
            // stays 0 in Normal mode, so the count is unchanged there. For example, 100 requested
            // frames in Reduce with factor 2 becomes 100*2+2 = 202, and in Duplicate with factor 2
            // it becomes 100+2 = 102. -1 (capture until stopped) is passed on in every mode.
            return (int)(frameCount * factor + Math.Ceiling(_factor));
        }

        public void Print(RawFrame frame)
        {
            // Debug output: camera id, frame number, the sample at [5,5] and both queue sizes.
            Console.WriteLine($"{_camera.CameraId}: frame: {frame.PixelLine.FrameNumber}, {frame[5, 5]}, queue: {_concurrentQueue.Count}, reuse: {_reuseQueue.Count}");
        }

        public RawFrame Take()
        {
            // With factor 4, Takes 1 to 4 return frame A; the 5th pushes _value to 4, pools A and
            // fetches B, leaving _value at 0.
            if (_mode == TakeMode.Duplicate)
            {
                _value += 1;
                if (_value >= _factor)
                {
                    if (_lastFrame is not null)
                    {
                        _reuseQueue.Add(_lastFrame);
                    }

                    _lastFrame = null;
                    _value -= _factor;
                }

                return _lastFrame ??= _concurrentQueue.Take();
            }

            // With factor 2 and _value 0, the first Take reads A and B and returns B; the next
            // pools B, reads C and D and returns D. Fractional factors carry the remainder in
            // _value.
            if (_mode == TakeMode.Reduce)
            {
                if (_lastFrame is not null)
                {
                    _reuseQueue.Add(_lastFrame);
                }

                while (_value < _factor)
                {
                    _lastFrame = _concurrentQueue.Take();
                    _value += 1;
                }

                _value -= _factor;
                return _lastFrame;
            }

            // Normal mode: block until the camera delivers the next frame.
            return _concurrentQueue.Take();
        }

        private static RawFrame GetFrame(in RtConcurrentQueue<RawFrame> queue, in PixelLineWithTimestamp line, Interleave interleave, ByteOrder byteOrder, bool flipPixels)
        {
            // Takes a pooled frame or makes a new one, copies the line using the camera's
            // interleave and byte order, and mirrors the pixels when the camera is set to flip
            // them.
            var frame = queue.DequeueOrCreate();
            frame.CopyFromBuffer(line, interleave, byteOrder);
            if (flipPixels)
            {
                frame.FlipPixels();
            }

            return frame;
        }

        public void Return(RawFrame frame)
        {
            // In Normal mode _lastFrame stays null, so every frame goes back to the pool.
            if (frame != _lastFrame)
            {
                _reuseQueue.Add(frame);
            }
        }

        public void CleanUp()
        {
            // After CompleteAdding, Take on an empty blocking queue throws
            // InvalidOperationException, which ends MultiCamera.Capture's loop.
            _reuseQueue.Clear();
            _reuseQueue.CompleteAdding();
            _concurrentQueue.CompleteAdding();
        }
    }

    /// <summary>
    /// The scan speed that gives square pixels at the frame rate, as MetaDataProperties records it.
    /// </summary>
    public Speed GetRecordingSpeed() => new(new Resolution(new FieldOfView(FieldOfView), new LineWidth(ImageWidth)).Value * FrameRate);

    /// <summary>
    /// Builds the subclass for a mode; None, Single and Sequentiel (and their aliases) throw
    /// NotImplementedException.
    /// </summary>
    public static MultiCamera Create(MultiCameraMode mode, List<Camera> cameras, MotorDriver motor)
    {
        return mode switch
        {
            MultiCameraMode.Parallel => new MultiCameraParallel(cameras, motor),
            MultiCameraMode.ScaleUp => new MultiCameraScale(cameras, RawFrame.CombinationStrategy.ScaleUp, motor),
            MultiCameraMode.ScaleDown => new MultiCameraScale(cameras, RawFrame.CombinationStrategy.ScaleDown, motor),
            MultiCameraMode.SeparateFiles => new MultiCameraSeparateFiles(cameras, motor),
            _ => throw new NotImplementedException()
        };
    }
}
