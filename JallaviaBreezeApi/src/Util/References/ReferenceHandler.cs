using System.Collections.Concurrent;
using System.Globalization;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.License;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using NLog;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Api.Util.References;

/// <summary>
/// Takes the dark and white references from the cameras and keeps the current one of each type
/// per camera id. Taken references are written to the workspace, and a camera that connects gets
/// the latest written ones. A reference older than its valid time is reported once as outdated.
/// The licence is checked where the runtime uses the handler (Runtime.AssertLicense).
/// </summary>
public partial class ReferenceHandler
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public enum RuntimeState
    {
        Idle,
        Initializing,
        Capturing,
        Predicting,
        Stopping
    }

    public enum ReferenceAction
    {
        Take,
        Get,
        Clear,
        ClearAll,
        LoadAndSet,
        LoadWithoutSet,
        LoadIntensity,
        GetNoSample,
        GetNoSampleDirect,
        TakeIgnoreFrames,
        ForceReference,
        /// <summary>
        /// Taken and set, but not written to the workspace.
        /// </summary>
        Memory
    }

    private const int DefaultReferenceFrames = 100;
    private static readonly TimeSpan ValidityCheckInterval = TimeSpan.FromSeconds(1);
    private static readonly Time IdleTimeOut = new Time.Seconds(60);

    private readonly Action<Exception> _onError;
    private readonly Func<ReferenceType, bool> _referenceOutdated;
    private readonly CameraReader _cameraReader;
    private readonly IWorkspace _workspace;
    private readonly Lock _lock = new();
    private readonly Dictionary<(int CameraId, ReferenceType Type), SpectralReference> _references = new();
    private readonly HashSet<SpectralReference> _reportedOutdated = new();
    private readonly ConcurrentDictionary<int, ICamera> _cameras = new();
    private Timer? _validityTimer;
    private volatile bool _taking;

    public ReferenceHandler(BreezeLicense license, MeasurementSettings measurementSettings, Action<Exception> onError,
        Func<ReferenceType, bool> referenceOutdated, CameraReader cameraReader, IWorkspace workspace)
    {
        MeasurementSettings = measurementSettings;
        _onError = onError;
        _referenceOutdated = referenceOutdated;
        _cameraReader = cameraReader;
        _workspace = workspace;
    }

    public RuntimeState State { get; set; } = RuntimeState.Idle;

    public MeasurementSettings MeasurementSettings { get; }

    /// <summary>
    /// Starts checking, once a second, whether a current reference has become outdated.
    /// </summary>
    public void Start()
    {
        _validityTimer ??= new Timer(_ => CheckValidity(), null, ValidityCheckInterval, ValidityCheckInterval);
    }

    public void CleanUp()
    {
        _validityTimer?.Dispose();
        _validityTimer = null;
        lock (_lock)
        {
            foreach (var reference in _references.Values)
            {
                reference.CleanUp();
            }
        }
    }

    /// <summary>
    /// Waits while the cameras initialize or a reference is taken; throws when that lasts longer
    /// than a minute.
    /// </summary>
    public void WaitIdleOrThrow()
    {
        ThreadUtil.AwaitOrThrow(() => State == RuntimeState.Idle && !_taking, new Time.MilliSeconds(10), IdleTimeOut,
            $"Timeout waiting for the references to be idle, state {State}");
    }

    public DarkReference? TakeDarkReference(IBreezeProgress? progress, ICamera camera, ReferenceAction action,
        ReferenceType referenceType = ReferenceType.Dark)
    {
        int frameCount = (camera as Camera)?.DarkReferenceFrameCountOverride ?? MeasurementSettings.WhiteReferenceFrames ?? DefaultReferenceFrames;
        List<RawFrame>? frames = CaptureReferenceFrames(progress, camera, frameCount, action);
        if (frames == null)
        {
            return null;
        }

        var darkReference = new DarkReference(frames, referenceType);
        darkReference.AssessQuality(new MaxSignal(camera.MaxSignal));
        SetDarkReference(darkReference, referenceType, camera.CameraId);
        if (action != ReferenceAction.Memory)
        {
            WriteReference(camera, darkReference);
        }

        return darkReference;
    }

    /// <summary>
    /// The camera is asked to show its white target for the capture. Get keeps a white reference
    /// the camera already has.
    /// </summary>
    public WhiteReference? TakeWhiteReference(IBreezeProgress progress, ICamera camera, ReferenceAction action)
    {
        if (action == ReferenceAction.Get && GetWhiteReference(camera.CameraId) is { } current)
        {
            return current;
        }

        (camera as Camera)?.OnTakeWhiteReference();
        try
        {
            return TakeWhiteReferenceInternally(progress, camera, action);
        }
        finally
        {
            camera.OnWhiteReferenceTaken();
        }
    }

    /// <summary>
    /// Takes the white reference from whatever the camera sees, without changing its state.
    /// </summary>
    public WhiteReference? TakeWhiteReferenceInternally(IBreezeProgress progress, ICamera camera, ReferenceAction action)
    {
        int frameCount = camera.WhiteReferenceFrameCountOverride ?? MeasurementSettings.WhiteReferenceFrames ?? DefaultReferenceFrames;
        List<RawFrame>? frames = CaptureReferenceFrames(progress, camera, frameCount, action);
        return frames == null ? null : TakeWhiteReference(camera, action, frames);
    }

    /// <summary>
    /// Makes the frames the camera's white reference. With a dark reference, and when the settings
    /// use it, the white intensity (white less dark) is kept beside it.
    /// </summary>
    public WhiteReference TakeWhiteReference(ICamera camera, ReferenceAction action, List<RawFrame> frames)
    {
        var whiteReference = new WhiteReference(frames, (camera as Camera)?.ReflectanceTarget);
        whiteReference.AssessQuality(new MaxSignal(camera.MaxSignal));
        SetWhiteReference(whiteReference, camera.CameraId);
        bool write = action != ReferenceAction.Memory;
        if (write)
        {
            WriteReference(camera, whiteReference);
        }

        if (MeasurementSettings.UseWhiteRefIntensity && GetDarkReference(camera.CameraId) is { } darkReference)
        {
            var intensity = new WhiteIntensityReference(RawHelper.CreateWhiteIntensityFromWhiteAndDark(frames, darkReference.ReadFrames()));
            Set(camera.CameraId, ReferenceType.WhiteIntensity, intensity);
            if (write)
            {
                WriteReference(camera, intensity);
            }
        }

        return whiteReference;
    }

    /// <summary>
    /// Null when the progress was aborted.
    /// </summary>
    private List<RawFrame>? CaptureReferenceFrames(IBreezeProgress? progress, ICamera camera, int frameCount, ReferenceAction action)
    {
        _cameras[camera.CameraId] = camera;
        var frames = new List<RawFrame>(frameCount);
        progress?.SetMaximumAndReset(frameCount);
        _taking = true;
        try
        {
            // The capture itself ignores frames only where a caller stops the ignoring: a scan
            // does for TakeIgnoreFrames, and this does for GetNoSample once stale frames are gone.
            var captureAction = action is ReferenceAction.TakeIgnoreFrames or ReferenceAction.GetNoSample ? action : ReferenceAction.Take;
            Task task = _cameraReader.CaptureFrames(camera, frameCount, false, frame =>
            {
                frames.Add(frame);
                progress?.IncStep();
                if (progress?.IsAborted() == true)
                {
                    camera.ShouldStopCapture = true;
                }
            }, () => { }, _ => { }, captureAction);
            if (captureAction == ReferenceAction.GetNoSample)
            {
                camera.WaitUntilIgnoredFrames();
                camera.StopIgnoringFrames();
            }

            if (!task.Wait(TimeSpan.FromMilliseconds(camera.TimeOut(frameCount, captureAction != ReferenceAction.Take).Ms)))
            {
                camera.StopCapture();
                throw new CodedException(CodedMessage.CameraErrorCode, $"Timeout taking a reference of {frameCount} frames from camera {camera.CameraId}");
            }

            task.GetAwaiter().GetResult();
        }
        finally
        {
            _taking = false;
            progress?.Finished();
        }

        if (progress?.IsAborted() == true)
        {
            return null;
        }

        if (frames.Count == 0)
        {
            throw new CodedException(CodedMessage.CameraErrorCode, $"Camera {camera.CameraId} gave no frames for the reference");
        }

        return frames;
    }

    public WhiteReference? GetWhiteReference(int? cameraId = 0) => Get(cameraId, ReferenceType.White) as WhiteReference;

    public DarkReference? GetDarkReference(int? cameraId = 0) => Get(cameraId, ReferenceType.Dark) as DarkReference;

    public DarkReference? GetDarkReferenceAfter(int? cameraId = 0) => Get(cameraId, ReferenceType.DarkAfter) as DarkReference;

    public DarkReference? GetDarkReferenceWr(int? cameraId = 0) => Get(cameraId, ReferenceType.DarkWr) as DarkReference;

    public WhiteIntensityReference? GetWhiteIntensity(ICamera camera) => Get(camera.CameraId, ReferenceType.WhiteIntensity) as WhiteIntensityReference;

    /// <summary>
    /// True when the camera now integrates for another time than the reference was taken with.
    /// </summary>
    public bool GetDarkReferenceCaptureChanged(int? cameraId = 0) => CaptureChanged(GetDarkReference(cameraId), cameraId);

    public bool GetWhiteReferenceCaptureChanged(int? cameraId = 0) => CaptureChanged(GetWhiteReference(cameraId), cameraId);

    private bool CaptureChanged(SpectralReference? reference, int? cameraId)
    {
        return reference?.IntegrationTime() is { } integrationTime &&
               _cameras.TryGetValue(cameraId.GetValueOrDefault(), out var camera) &&
               Math.Abs(integrationTime.Value - camera.IntegrationTime) > 1e-3f;
    }

    public void SetWhiteReference(WhiteReference whiteReference, int? cameraId = 0)
    {
        Set(cameraId.GetValueOrDefault(), ReferenceType.White, whiteReference);
    }

    public void SetWhiteReference(WhiteReference whiteReference, DateTimeOffset timeStamp, int cameraId)
    {
        whiteReference.TimeStamp = timeStamp;
        SetWhiteReference(whiteReference, cameraId);
    }

    /// <summary>
    /// A new dark reference also renews the white reference from the white intensity, when the
    /// settings use it.
    /// </summary>
    public void SetDarkReference(DarkReference darkReference, ReferenceType referenceType, int? cameraId = 0)
    {
        int id = cameraId.GetValueOrDefault();
        Set(id, referenceType, darkReference);
        if (referenceType == ReferenceType.Dark && MeasurementSettings.UseWhiteRefIntensity &&
            Get(id, ReferenceType.WhiteIntensity) is { } intensity)
        {
            SetWhiteReference(WhiteFromIntensity(darkReference, intensity), id);
        }
    }

    private static WhiteReference WhiteFromIntensity(DarkReference darkReference, SpectralReference intensity)
    {
        return new WhiteReference(RawHelper.CreateWhiteFromDarkAndIntensity(darkReference.ReadFrames(), intensity.ReadFrames(), 1));
    }

    private SpectralReference? Get(int? cameraId, ReferenceType type)
    {
        lock (_lock)
        {
            return _references.GetValueOrDefault((cameraId.GetValueOrDefault(), type));
        }
    }

    private void Set(int cameraId, ReferenceType type, SpectralReference? reference)
    {
        lock (_lock)
        {
            if (reference == null)
            {
                _references.Remove((cameraId, type));
            }
            else
            {
                _references[(cameraId, type)] = reference;
            }

            OnReferenceSet(cameraId, type, reference);
        }
    }

    partial void OnReferenceSet(int cameraId, ReferenceType type, SpectralReference? reference);

    public void ClearCurrentDarkReference(int? cameraId = 0) => Set(cameraId.GetValueOrDefault(), ReferenceType.Dark, null);

    public void ClearCurrentWhiteReference(int? cameraId = 0) => Set(cameraId.GetValueOrDefault(), ReferenceType.White, null);

    /// <summary>
    /// Every dark type of the camera: the dark, the one after the scan and the one for the white.
    /// </summary>
    public void ClearDarkReferences(ICamera camera)
    {
        foreach (var type in new[] { ReferenceType.Dark, ReferenceType.DarkAfter, ReferenceType.DarkWr })
        {
            Set(camera.CameraId, type, null);
        }
    }

    public void ClearWhiteReferences(ICamera camera)
    {
        foreach (var type in new[] { ReferenceType.White, ReferenceType.WhiteIntensity, ReferenceType.WhiteDynCal })
        {
            Set(camera.CameraId, type, null);
        }
    }

    /// <summary>
    /// Writes the reference into the workspace and returns the name it got there.
    /// </summary>
    public string WriteReference(ICamera camera, SpectralReference reference, DateTimeOffset? timeStamp = null)
    {
        if (timeStamp != null)
        {
            reference.TimeStamp = timeStamp.Value;
        }

        string name = _workspace.WriteReferenceToFile(camera, reference);
        Logger.Info($"{reference.Type()} reference of camera {camera.CameraId} written: {name}");
        return name;
    }

    /// <summary>
    /// Sets, for each reference type, the newest file of the workspace that was written for this
    /// camera and has its size. With clear the camera's current references go first, so a type
    /// without a file is then left without a reference.
    /// </summary>
    public void SetAllReferencesFromLatestFiles(ICamera camera, bool clear, IBreezeProgress? progress)
    {
        _cameras[camera.CameraId] = camera;
        if (clear)
        {
            ClearDarkReferences(camera);
            ClearWhiteReferences(camera);
        }

        var types = new[] { ReferenceType.WhiteIntensity, ReferenceType.White, ReferenceType.Dark, ReferenceType.DarkAfter, ReferenceType.DarkWr };
        progress?.SetMaximumAndReset(types.Length);
        foreach (var type in types)
        {
            RawFile? file = FindLatestFile(camera, type);
            if (file != null)
            {
                var settings = _workspace.MeasurementSettings;
                if (type == ReferenceType.White)
                {
                    SetWhiteReference(new WhiteReference(file), camera.CameraId);
                }
                else if (type == ReferenceType.WhiteIntensity)
                {
                    Set(camera.CameraId, type, new WhiteIntensityReference(file, new(camera.MaxSignal), settings));
                }
                else
                {
                    var darkReference = LoadDark(type, file, new(camera.MaxSignal), settings);
                    // A white reference newer than the dark stays; an older one is renewed from
                    // the white intensity.
                    if (GetWhiteReference(camera.CameraId) is { } white && white.TimeStamp > darkReference.TimeStamp)
                    {
                        Set(camera.CameraId, type, darkReference);
                    }
                    else
                    {
                        SetDarkReference(darkReference, type, camera.CameraId);
                    }
                }

                Logger.Info($"{type} reference of camera {camera.CameraId} loaded from {file.File}");
            }

            progress?.IncStep();
        }

        progress?.Finished();
    }

    private RawFile? FindLatestFile(ICamera camera, ReferenceType type)
    {
        string folder = _workspace.GetReferenceFilePath(type, SpectralReferenceQuality.ReferenceState.Ok);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        // Names within one second get suffixes, so the write time orders first.
        foreach (string path in Directory.GetFiles(folder, "*.raw").OrderByDescending(File.GetLastWriteTimeUtc)
                     .ThenByDescending(path => path.Length).ThenByDescending(path => path, StringComparer.Ordinal))
        {
            var rawFile = new RawFile(path);
            try
            {
                RawHeader header = rawFile.ReadHeader();
                if (CameraIdOf(header) is { } id && id != camera.CameraId)
                {
                    continue;
                }

                if (header.BandCount.Value == camera.ImageHeight && header.LineWidth.Value == camera.ImageWidth)
                {
                    return rawFile;
                }

                Logger.Warn($"{type} reference {path} does not fit camera {camera.CameraId} ({camera.ImageHeight} bands, {camera.ImageWidth} pixels)");
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"{type} reference {path} cannot be read");
            }
        }

        return null;
    }

    private static int? CameraIdOf(RawHeader header)
    {
        foreach (var line in (header.Description ?? "").Split('\n'))
        {
            var split = line.IndexOf('=');
            if (split > 0 && line[..split].Trim() == "Camera id" &&
                int.TryParse(line[(split + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// How long the camera's current reference of that type stays valid: zero without one, the
    /// largest span when references never become outdated.
    /// </summary>
    public TimeSpan GetReferenceValidTimeSpan(ReferenceType referenceType, int? cameraId = 0)
    {
        SpectralReference? reference = Get(cameraId, referenceType);
        TimeSpan valid = ValidTime(referenceType);
        if (reference == null)
        {
            return TimeSpan.Zero;
        }

        if (valid <= TimeSpan.Zero)
        {
            return TimeSpan.MaxValue;
        }

        TimeSpan left = reference.TimeStamp + valid - DateTimeOffset.Now;
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    private TimeSpan ValidTime(ReferenceType referenceType) => referenceType switch
    {
        ReferenceType.Dark => MeasurementSettings.DarkReferenceValid,
        ReferenceType.White => MeasurementSettings.WhiteReferenceValid,
        _ => TimeSpan.Zero
    };

    /// <summary>
    /// Each outdated dark and white reference is reported until the callback takes the report.
    /// </summary>
    private void CheckValidity()
    {
        try
        {
            List<KeyValuePair<(int CameraId, ReferenceType Type), SpectralReference>> current;
            lock (_lock)
            {
                current = _references.Where(r => r.Key.Type is ReferenceType.Dark or ReferenceType.White && !_reportedOutdated.Contains(r.Value)).ToList();
            }

            var outdated = current.Where(r => GetReferenceValidTimeSpan(r.Key.Type, r.Key.CameraId) == TimeSpan.Zero)
                .Select(r => (r.Key.Type, Reference: r.Value));
            foreach (var (type, reference) in outdated)
            {
                if (_referenceOutdated(type))
                {
                    lock (_lock)
                    {
                        _reportedOutdated.Add(reference);
                    }
                }
            }
        }
        catch (Exception e)
        {
            _onError(e);
        }
    }
}
