/*
 * Replays recorded raw measurement files through the camera interface so frames can be captured
 * without hardware. Initialize picks one data source and wraps it in a SimulatorCameraData.
 * Sources are tried in this order: an existing directory, explicit raw or reference file paths,
 * then the default data folder. It then applies frame rate, capture mode and test options. Nearly
 * every camera property reads from that data object, so Initialize, or InitializeProperties, must
 * run before they are used. Each capture waits on the RateKeeper and reads the current frame under
 * the data's StateLock. It then either passes the frame straight to the callback (line mode) or
 * collects it in snapshot buffers and sends them out once all are full.
 */
namespace Jallavia.Breeze.Runtime.SimulatedCamera;

using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using System.IO;
using NLog;

using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Raw;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Diagnostic = Jallavia.Hardware.Device.Diagnostic;

/// <summary>
/// Simulator camera that uses a file instead of real hardware.
/// </summary>
public class SimulatorCamera(IRuntime runtime) : Camera(runtime), ITemperatureCamera
{
    /// <summary>
    /// Sleeps for InitiateAvailableDevicesTime when it is positive, then reports a single device
    /// whose type comes from the CameraType argument, or FileReader when it is absent.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs args)
    {
        var sleepTime = args.GetValueInt("InitiateAvailableDevicesTime");
        if (sleepTime > 0)
        {
            ThreadUtil.Sleep(sleepTime);
        }
        return [new CameraTypeItem(args.GetValue("CameraType", "FileReader"))];
    }

    /// <summary>
    /// Default camera type; Initialize overwrites it from the CameraType argument, falling back to
    /// the same value when that argument is null.
    /// </summary>
    private string _cameraType = "FileReader";

    private bool _isDisposed;
    private bool _createBinaryHeader;
    private SimulatorCameraData? _cameraData;
    private bool _throwWhenCapturing;
    private OnFrameCallback.PushTask? _pushTask;
    private BadPixelMap? _badPixelMap;

    /// <summary>
    /// Line mode is the default: one image line per frame and no readout time subtracted from the
    /// frame period.
    /// </summary>
    private CameraCaptureType _captureType = CameraCaptureType.Line;
    private int _imageLines = 1;
    private int _readoutTime = 0;

    /// <summary>
    /// Allocated only in Snapshot mode, with one buffer per image line; _currentFieldCounter is the
    /// index of the next slot to fill and returns to 0 after each full set is delivered.
    /// </summary>
    private DataBuffer[]? _snapshotBuffers;
    private int _currentFieldCounter;

    /// <summary>
    /// These properties dereference _cameraData, so calling them before InitializeProperties has
    /// assigned it throws a NullReferenceException.
    /// </summary>
    public override int ImageWidth => _cameraData!.ImageWidth;
    public override int ImageHeight => _cameraData!.ImageHeight;
    public override string Wavelengths => _cameraData!.Wavelengths;
    public override float MaxSignal => _cameraData!.MaxSignalValue;
    public override float Temperature => _cameraData!.Temperature;
    /// <summary>
    /// Created in Initialize only when TemperatureDiff is positive: ImageHeight rows by two
    /// columns, every entry set to 1.0.
    /// </summary>
    public float[,]? TemperatureAdjustment { get; set; }
    public float TemperatureDiff { get; set; } = 0;


    public override DataSize DataSize => _cameraData!.DataSize;
    public override ByteOrder ByteOrder => _cameraData!.ByteOrder;
    public override Interleave Interleave => _cameraData!.Interleave;
    public override string GetName => "Jallavia Simulator Camera";
    public override string GetCameraType => _cameraType;

    public int ShutterDelayMs { get; set; } = 0;
    public override bool HasReference => _cameraData!.HasAnyReferenceSet();
    public override CameraCaptureType Type => _captureType;
    public override int ImageLines => _imageLines;
    public StateType State
    {
        get => _cameraData!.State;
        set
        {
            // Logs only on an actual change, but the state is assigned either way.
            if (_cameraData!.State != value) {
                Logger.Info($"Camera state set to {value}");
            }
            _cameraData.State = value;
        }
    }

    public sealed override float IntegrationTime
    {
        get => _cameraData!.IntegrationTime;
        // The stored value is clamped against the current frame period, so reading it back can
        // give less than what was set.
        set => _cameraData!.IntegrationTime = CorrectIntegrationTimeFromFramePeriod(value);
    }

    public RateKeeper RateKeeper { get; } = new(100.0);

    public sealed override float FrameRate
    {
        get => (float)RateKeeper.Fps;
        set
        {
            // Frame rate is kept at 1 or above, so the frame period used for clamping stays
            // finite.
            RateKeeper.UpdateFrameRate(System.Math.Max(1, value));
            // During Initialize the frame rate is set before _cameraData exists, so this re-clamp
            // is skipped there; later changes re-fit the current integration time to the new
            // period.
            if (_cameraData != null)
            {
                IntegrationTime = CorrectIntegrationTimeFromFramePeriod(_cameraData.IntegrationTime);
            }
        }
    }

    /// <summary>
    /// Clamps to the range 1 to (frame period minus readout time), with the lower bound applied
    /// last. For example, integration 20, period 10 and readout 2 gives 8. If the period minus
    /// readout falls below 1, the result is 1.
    /// </summary>
    private float CorrectIntegrationTimeFromFramePeriod(float integrationTime)
    {
        var frameRateObj = new FrameRate(FrameRate);
        var framePeriod = frameRateObj.FramePeriodFloat();
        return Math.Max(1, Math.Min(integrationTime, framePeriod - _readoutTime));
    }

    /// <summary>
    /// A non-empty value set through RgbBands takes priority over the bands stored in the data.
    /// </summary>
    private string _customRgbBands = "";
    public override string RgbBands {
        get {
            if (_customRgbBands.Length > 0) return _customRgbBands;
            var device = _cameraData!.RgbBands;
            // Formats the red, green and blue band entries as "red;green;blue"; a null or empty
            // band set gives an empty string, because a null Size() is not greater than 0.
            return device?.Size() > 0 ? 
                $"{device[Jallavia.Breeze.Api.Util.Type.RgbBands.Band.Red]};{device[Jallavia.Breeze.Api.Util.Type.RgbBands.Band.Green]};{device[Jallavia.Breeze.Api.Util.Type.RgbBands.Band.Blue]}" : 
                "";
        }
        set => _customRgbBands = value;
    }
    public override string ReMatrix
    {
        get
        {
            // A binary header's RE field takes priority; otherwise the normalized first white
            // frame is used. With neither, the result is an empty string. Both are returned as
            // Base64 text.
            if (_cameraData!.ZalneTiaHeader != null)
            {
                return Convert.ToBase64String(SimulatorCameraHelper.ToBytes(_cameraData!.ZalneTiaHeader.RE));
            }
            var firstWhiteFrame = _cameraData!.FirstWhiteFrame;
            return firstWhiteFrame != null ? Convert.ToBase64String(SimulatorCameraHelper.Normalize(this, firstWhiteFrame)) : "";
        }
    }

    /// <summary>Initializes the simulator camera from the arguments</summary>
    public override void Initialize(CommandArgs arguments)
    {
        var rawDataFilePath = arguments.GetValue("RawDataFilePath");
        var darkReferenceFilePath = arguments.GetValue("DarkReferenceFilePath");
        var whiteReferenceFilePath = arguments.GetValue("WhiteReferenceFilePath");
        var directoryPath = arguments.GetValue("DirectoryPath");
        var testDataFolder = arguments.GetValue("TestDataFolder");

        // TestDataFolder overrides all three paths with fixed file names inside that folder.
        if (!string.IsNullOrEmpty(testDataFolder)) {
            rawDataFilePath = Path.Combine(testDataFolder, "measurement.raw");
            darkReferenceFilePath = Path.Combine(testDataFolder, "darkref_measurement.raw");
            whiteReferenceFilePath = Path.Combine(testDataFolder, "whiteref_measurement.raw");
        }

        var hasRawInput = !string.IsNullOrEmpty(rawDataFilePath) ||
                         !string.IsNullOrEmpty(darkReferenceFilePath) ||
                         !string.IsNullOrEmpty(whiteReferenceFilePath);

        var useReferences = arguments.GetValueBool("UseReferences", true);
        SimulatorCameraData cameraData;

        // An existing directory wins even when file paths are also given; explicit files come
        // next, then the default data folder, otherwise initialization fails.
        if (Directory.Exists(directoryPath))
        {
            cameraData = GetSimulatedDataFromDirectoryPath(directoryPath!, useReferences);
        }
        else if (hasRawInput)
        {
            // The measurement folder is the directory of the raw data path; missing reference or
            // raw paths leave the matching member null.
            var folder = Path.GetDirectoryName(rawDataFilePath);
            var measurement = new Measurement(null)
            {
                Folder = folder!,
                WhiteReference = string.IsNullOrEmpty(whiteReferenceFilePath) 
                    ? null 
                    : new WhiteReference(new RawFile(whiteReferenceFilePath)),
                DarkReference = string.IsNullOrEmpty(darkReferenceFilePath) 
                    ? null 
                    : new DarkReference(new RawFile(darkReferenceFilePath), null),
                RawFile = string.IsNullOrEmpty(rawDataFilePath) 
                    ? null 
                    : new RawFile(rawDataFilePath)
            };

            cameraData = new SimulatorCameraData([measurement], useReferences);
        }
        else
        {
            var defaultDataFolder = SimulatorCameraData.DataFolder;
            if (Directory.Exists(defaultDataFolder))
            {
                cameraData = new SimulatorCameraData(useReferences);
            }
            else
            {
                throw new CodedException(CodedMessage.InitializeParameterErrorCode,
                    "No raw file has been selected for simulator camera (" + defaultDataFolder + ")");
            }
        }

        // Set before InitializeProperties, so the RateKeeper has its rate when Fps is checked
        // there.
        FrameRate = arguments.GetValue("FrameRate", 100);
        BaseLineOffset = arguments.GetValueInt("BaseLineOffset", 0);
        ShutterWaitMs = arguments.GetValue("ShutterWaitMs", 0);
        ShutterDelayMs = arguments.GetValue("ShutterDelayMs", 0);
        _cameraType = arguments.GetValue<string>("CameraType", "FileReader") ?? "FileReader";
        _createBinaryHeader = arguments.GetValueBool("BinaryHeader", false);
        _readoutTime = arguments.GetValueInt("ReadoutTime", 0);
        // A missing or unrecognized CaptureType falls back to Line.
        _captureType = arguments.GetValue("CaptureType").ToEnum(CameraCaptureType.Line);
        if (_captureType ==  CameraCaptureType.Snapshot)
        {
            // Snapshot mode defaults to 100 lines, each buffered at the data's BufferSize, and the
            // fill position starts at the first slot.
            _imageLines = arguments.GetValueInt("ImageLines", 100);
            _snapshotBuffers = new DataBuffer[_imageLines];
            for (var i = 0; i < _imageLines; i++)
            {
                _snapshotBuffers[i] = new DataBuffer(cameraData.BufferSize, 0);
            }
            _currentFieldCounter = 0;
        }
        else
        {
            _imageLines = 1;
            _snapshotBuffers = null;
        }
        _serialNumber = arguments.GetValue("SerialNumber", _serialNumber);
        // Must come before the TemperatureDiff block, which reads ImageHeight from the data
        // assigned here.
        InitializeProperties(cameraData);

        // Allow specific tests to use throw when capturing:
        if (arguments.GetValue<bool>("ThrowWhenCapturing"))
        {
            ThrowWhenCapturing();
        }

        TemperatureDiff = arguments.GetValue("TemperatureDiff", 0.0f);
        if (TemperatureDiff > 0)
        {
            TemperatureAdjustment = new float[ImageHeight, 2];
            for (var i = 0; i < TemperatureAdjustment.GetLength(0); i++)
            {
                TemperatureAdjustment[i, 0] = 1.0f;
                TemperatureAdjustment[i, 1] = 1.0f;
            }
        }

        var badPixelPath = arguments.GetValue("BpFilePath");
        if (badPixelPath != null && badPixelPath.Length > 0)
        {
            // The bad pixel map is built from the first frame of the given raw file only.
            var badPixelFile = new RawFile(badPixelPath!).ReadFrames().First();
            _badPixelMap = new BadPixelMap(badPixelFile);
        }
        
        // Simulate initialization:
        var initiationTime = arguments.GetValue<int>("InitiationTime", 0);
        if (initiationTime > 0)
        {
            // Ten progress steps of 100 ms each per unit, so an InitiationTime of 3 gives 30
            // steps, about 3 seconds.
            var timerMax = initiationTime*10;
            var progress = arguments.ProgressManager;
            progress.InfoText = "Initializing (for test), please wait";
            progress.SetMaximumAndReset(timerMax);
            for (var timer = 0; timer < timerMax; timer++)
            {
                if (progress.IsAborted())
                {
                    // An abort returns straight away, so the initialization events below are not
                    // sent.
                    return;
                }
                Thread.Sleep(100);
                progress.IncStep();
            }
        }

        if (Runtime != null)
        {
            // The four initialization events are sent in a fixed order, and only once all setup
            // and the simulated wait have finished.
            Runtime.SendEvent("CameraIsInitialized", "InitializationEvent", 6001);
            Runtime.SendEvent("CameraIsStable", "InitializationEvent", 6001);
            Runtime.SendEvent("CameraTestImageOk", "InitializationEvent", 6001);
            Runtime.SendEvent("CameraInitializationComplete", "InitializationEvent", 6001);
        }
    }

    private static SimulatorCameraData GetSimulatedDataFromDirectoryPath(string directoryPath, bool useReferences)
    {
        // A folder holding workflow.xml is treated as a set of groups, namely its subdirectories
        // that contain group.xml. Any other folder is itself the single group.
        var isWorkflowDirectory = Directory.GetFiles(directoryPath)
            .Any(f => Path.GetFileName(f) == "workflow.xml");

        var directories = new List<string>();

        if (isWorkflowDirectory)
        {
            directories.AddRange(Directory.GetDirectories(directoryPath)
                .Where(d => File.Exists(Path.Combine(d, "group.xml"))));
        } else {
            directories.Add(directoryPath);
        }

        var measurements = new List<Measurement>();
        RawHeader? firstRawHeader = null;

        foreach (var dir in directories)
        {
            var subDirectories = Directory.GetDirectories(dir);
            // Within each group, only subdirectories that contain measurement.raw and whose
            // Measurement reports data count as measurements.
            var validMeasurements = subDirectories
                .Where(f => File.Exists(Path.Combine(f, "measurement.raw")))
                .Select(f => new Measurement(null) { Folder = f })
                .Where(m => m.HasData());

            foreach (var measurement in validMeasurements)
            {
                // The first accepted measurement fixes the reference header. References stay
                // enabled only if the caller asked for them and that measurement has both
                // references.
                if (firstRawHeader == null)
                {
                    firstRawHeader = measurement!.RawFile!.ReadHeader();
                    if (useReferences)
                    {
                        useReferences = measurement.HasBothReferences;
                    }
                }
                else
                {
                    var rawHeader = measurement!.RawFile!.ReadHeader();
                    // Later measurements whose data size, line width or band count differ from the
                    // first, or that lack both references when references are used, are skipped, so
                    // every replayed frame has the same layout.
                    if (firstRawHeader.DataSize != rawHeader.DataSize ||
                        firstRawHeader.LineWidth.Value != rawHeader.LineWidth.Value ||
                        firstRawHeader.BandCount.Value != rawHeader.BandCount.Value ||
                        (useReferences && !measurement.HasBothReferences))
                    {
                        continue;
                    }
                }
                
                measurements.Add(measurement);
            }
        }
        
        // The list may be empty when nothing matched; InitializeProperties then rejects the data
        // if it has no raw frames.
        return new SimulatorCameraData(measurements, useReferences);
    }

    /// <summary>
    /// Validates before assigning, so a rejected data set leaves any earlier _cameraData in place.
    /// </summary>
    public void InitializeProperties(SimulatorCameraData cameraData)
    {
        if (cameraData.HasNoRawFrames())
        {
            throw new ArgumentException("CameraData has no raw frames");
        }
        if (RateKeeper.Fps <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cameraData), "Frame rate too low");
        }
        _cameraData = cameraData;
    }

    /// <summary>
    /// Only the On state counts as open; Pending and WhiteReference both report a closed shutter.
    /// </summary>
    public override bool Shutter => _cameraData!.State == StateType.On;
    public override void OpenShutter()
    {
        Thread.Sleep(ShutterDelayMs);
        _cameraData!.State = StateType.On;
    }
    /// <summary>
    /// Closing needs a dark reference and sets the state to Pending; the delay is applied only
    /// after that check passes.
    /// </summary>
    public override void CloseShutter()
    {
        if (!_cameraData!.HasDarkReference())
        {
            throw new Exception("Cannot close shutter, because camera does not have a dark reference");
        }
        Thread.Sleep(ShutterDelayMs);
        _cameraData.State = StateType.Pending;
    }

    public void ThrowWhenCapturing(bool enabled = true)
    {
        _throwWhenCapturing = enabled;
    }

    /// <summary>
    /// Both white reference hooks change state only when the data has a reference; otherwise they
    /// do nothing.
    /// </summary>
    public override void OnTakeWhiteReference()
    {
        if (HasReference)
        {
            State = StateType.WhiteReference;
        }
    }
    public override void OnWhiteReferenceTaken()
    {
        if (HasReference)
        {
            State = StateType.On;
        }
    }

    public override void PreCaptureFrames()
    {
        // Resetting the RateKeeper starts pacing afresh for each capture run.
        RateKeeper.Reset();
        if (CameraPushesFrames)
        {
            // In push mode the push task is given CaptureNextFrame as its per-frame action;
            // PostCaptureFrames waits for this task to finish.
            _pushTask = OnFrameCallback.CreatePushTask(this, () => CaptureNextFrame(OnFrameCallback!));
        }
    }

    public override void CaptureFrame()
    {
        CaptureNextFrame(OnFrameCallback!);
    }

    private void CaptureNextFrame(OnFrameCallback callback)
    {
        // Only throws in the On state, so captures in other states still go through while the
        // option is enabled.
        if (_throwWhenCapturing && _cameraData!.State == StateType.On)
        {
            throw new Exception("Throw-when-capturing is enabled");
        }

        // A null callback returns before the frame number, pacing or data position change.
        if (callback == null)
        {
            return;
        }

        // The offset is added on every call, on top of the per-frame increments below.
        FrameNumber += FrameNumberOffset;
        RateKeeper.WaitIfNeeded();
        
        // The frame read, bad pixel correction and position change all happen while holding the
        // data's StateLock.
        lock (_cameraData!.StateLock)
        {
            var nextFrameBuffer = _cameraData.GetDataFromCurrentFrame();
            // Applied through ref, so the corrected buffer replaces the one read from the data.
            _badPixelMap?.Apply(ref nextFrameBuffer);
            
            if (_captureType ==  CameraCaptureType.Snapshot)
            {
                // With ImageLines 3, the first two calls only buffer frames; the third also sends
                // all three in order, each with its own frame number. Stopping or a false callback
                // result ends the sending early, but the counter still resets, so the unsent lines
                // are dropped.
                nextFrameBuffer.CopyTo(_snapshotBuffers![_currentFieldCounter++]);
                if (_currentFieldCounter >= _imageLines)
                {
                    for (var i = 0; i < _imageLines; i++)
                    {
                        if (ShouldStopCapture)
                        {
                            break;
                        }

                        if (!callback.OnFrame(_snapshotBuffers[i], Diagnostic.PrecisionTime.UtcTicks, FrameNumber++, 0, Temperature))
                        {
                            break;
                        }
                    }
                    _currentFieldCounter = 0;
                }
                // In snapshot mode the data position moves on each call, whatever the callback
                // returned.
                _cameraData.IncreaseIndex();
            }
            else
            {
                // In line mode an accepted frame advances both the frame number and the data
                // position. A rejected frame steps the position back through ReversePosition and
                // keeps the frame number.
                if (callback.OnFrame(nextFrameBuffer, Diagnostic.PrecisionTime.UtcTicks, FrameNumber,
                        0, Temperature))
                {
                    FrameNumber++;
                    _cameraData.IncreaseIndex();
                }
                else
                {
                    _cameraData.ReversePosition();
                }
            }
        }
    }

    public override void PostCaptureFrames()
    {
        if (CameraPushesFrames)
        {
            // _pushTask is only created in PreCaptureFrames in push mode, so that call must come
            // first.
            _pushTask!.WaitFinished();
        }
    }

    public override void WaitUntilIgnoredFrames()
    {
        base.WaitUntilIgnoredFrames();
    }

    /// <summary>
    /// Only the serial number is added to the metadata.
    /// </summary>
    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add("SerialNumber", SerialNo);
    }

    /// <summary>
    /// Default serial, replaced by the SerialNumber argument during Initialize.
    /// </summary>
    private string _serialNumber = "12340";
    public override string SerialNo => _serialNumber;

    /// <summary>
    /// When the BinaryHeader argument was true, a new header is built on every read; otherwise this
    /// is null.
    /// </summary>
    public override ZalneTiaHeader? BinaryHeader => _createBinaryHeader ? SimulatorCameraHelper.CreateHeader(this) : null;

    protected override void Dispose(bool disposing)
    {
        // The flag keeps CleanUp to a single call; the data is cleaned only on an explicit
        // dispose, while the base class is always called.
        if (!_isDisposed)
        {
            _isDisposed = true;

            if (disposing)
            {
                _cameraData?.CleanUp();
            }
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Used by the State setter to log state changes.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
}
