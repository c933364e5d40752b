/*
 * Simulates a line-scan camera whose frames follow the position of a shared static motor, read
 * through MotorPositionWidthOffset. Initialize runs from the constructor and sets up one of two
 * sources. One is frames loaded from a raw file, with one frame picked per capture by motor
 * position. The other is synthetic frames built row by row from a signal value and an optional
 * wavelength data range. Shutter and reference calls only switch _state, which CaptureNextFrame
 * and GetValue read to choose dark, reference or data output. FrameRate and IntegrationTime keep
 * each other in range through the RateKeeper, which also paces each capture.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.TestSampleMover;

public class CameraIndexSampleMover : Camera, IModes
{
    static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private string Mode { get; set; } = "Zebra";
    private string ReferenceMode { get; set; } = "MaxSignal";
    /// <summary>
    /// Starts at int.MaxValue, so the frame rate has no real upper cap unless a MaxFrameRate
    /// argument is given.
    /// </summary>
    private float _maxFrameRate = int.MaxValue;
    private int _imageWidth = 320;
    private int _imageHeight = 1;
    private float _maxSignal = 1000;
    public int ShutterDelayMs { get; set; }
    public RateKeeper RateKeeper { get; } = new(100, false, true);
    private float _integrationTime = 1000;

    /// <summary>
    /// These stay 0 unless both WavelengthRange and DataRange are given, in which case every
    /// synthetic row shares one value and MaxSignal equals _maxSignal.
    /// </summary>
    private float _dataStart;
    private float _dataStep;
    private float _dataEnd;

    private DataBuffer _dataBuffer;

    private StateType _state;
    private int _warmUpDelay;
    private int _preCaptureDelay;
    private bool _isDisposed;
    private BandNames _wavelength;
    private RgbBands _rgbBands;
    private string _cameraType;
    private int _offset;
    private int _framesToAverage;
    private int _readoutTime;
    private bool _createBinaryHeader;
    private BadPixels _badPixels;
    private ZalneTiaHeader _zalneTiaHeader;
    private List<Api.Frames.RawFrame> Frames;
    private List<Api.Frames.RawFrame> DarkFrames;

    /// <summary>
    /// Static, so every instance drives and reads the same motor; the first Initialize creates it
    /// and disposing any instance removes it for all.
    /// </summary>
    public static MotorDriver Motor;

    public CameraIndexSampleMover(IRuntime runtime) : this(runtime, 0, 0) { }

    /// <summary>
    /// A null args becomes an empty CommandArgs, so every setting takes its default; the position
    /// offset actually subtracted is _offset, read from the "Offset" argument inside Initialize.
    /// </summary>
    public CameraIndexSampleMover(IRuntime runtime, int cameraId = 0, int offset = 0, CommandArgs args = null) :
        base(runtime)
    {
        CameraId = cameraId;
        Offset = offset;
        Initialize(args ?? new CommandArgs());
    }

    static MotorDriver CreateMotor(CommandArgs args)
    {
        // Any value other than "Conveyor", including a missing one, gives the tray.
        var motorType = args?.GetValue("MotorType", "Tray") ?? "Tray";
        if (motorType.Equals("Conveyor"))
        {
            return new TestSampleMoverConveyor();
        }

        return new TestSampleMoverTray();
    }

    public StateType State
    {
        get => _state;
        set
        {
            Logger.Info($"Camera state set to {value}");
            _state = value;
        }
    }

    public override void OpenShutter()
    {
        Thread.Sleep(ShutterDelayMs);
        _state = StateType.OpenShutter;
    }

    public override void CloseShutter()
    {
        Thread.Sleep(ShutterDelayMs);
        _state = StateType.CloseShutter;
    }

    public override void OnTakeWhiteReference()
    {
        // Reference calls change state only when HasReference is true; otherwise the current
        // shutter state is kept.
        if (HasReference) _state = StateType.TakeReferenceImage;
    }

    public override void OnWhiteReferenceTaken()
    {
        if (HasReference) _state = StateType.OpenShutter;
    }

    public override void Initialize(CommandArgs arguments)
    {
        // MotorType only matters for whichever camera initializes while Motor is null; later
        // cameras reuse that motor.
        Motor ??= CreateMotor(arguments);

        _warmUpDelay = arguments.GetValueInt("WarmUpDelay");
        _preCaptureDelay = arguments.GetValueInt("PreCaptureDelay");
        ShutterWaitMs = arguments.GetValue<int>("ShutterWaitMs");
        ShutterDelayMs = arguments.GetValue<int>("ShutterDelayMs");
        _cameraType = arguments.GetValue("CameraType");
        _offset = arguments.GetValueInt("Offset");
        _framesToAverage = arguments.GetValueInt("FramesToAverage", 1);
        _maxFrameRate = arguments.GetValueFloat("MaxFrameRate", int.MaxValue);
        _readoutTime = arguments.GetValueInt("ReadoutTime");
        _createBinaryHeader = arguments.GetValueBool("BinaryHeader");

        var rawFile = arguments.GetValue("RawFile");
        if (!string.IsNullOrEmpty(rawFile))
        {
            // A raw file overrides the Mode, ReferenceMode and image size arguments, taking size
            // and bands from the file header.
            Mode = "Image";
            ReferenceMode = "MaxSignal";
            var file = new RawFile(rawFile);
            Frames = file.ReadFrames();
            var header = file.ReadHeader();
            _zalneTiaHeader = file.ZalneTiaHeader;
            _imageWidth = header.LineWidth!.Value;
            _imageHeight = header.BandCount!.Value;
            _wavelength = header.BandNames;
            _rgbBands = header.RgbBands;
            // The signal ceiling is taken from the largest value in the loaded frames, rounded up.
            _maxSignal = Api.Util.Type.MaxSignal.FromMaxValue(Frames, header.RgbBandsOrDefault(), Api.Util.Type.MaxSignal.MaxSignalRounding.CeilingUlp).Value;

            var darkRawFile = arguments.GetValue("DarkRawFile");
            if (!string.IsNullOrEmpty(darkRawFile))
            {
                var darkFile = new RawFile(darkRawFile);
                DarkFrames = darkFile.ReadFrames();
            }
        }
        else
        {
            // Defaults are the current field values, so unset arguments keep "Zebra", "MaxSignal",
            // 320 by 1 and 1000.
            Mode = arguments.GetValue("Mode", Mode);
            ReferenceMode = arguments.GetValue("ReferenceMode", ReferenceMode);
            _imageWidth = arguments.GetValueInt("ImageWidth", _imageWidth);
            _imageHeight = arguments.GetValueInt("ImageHeight", _imageHeight);
            _maxSignal = arguments.GetValueFloat("MaxSignal", _maxSignal);

            var zebraWavelength = arguments.GetValueOrNull("WavelengthRange");
            if (zebraWavelength != null)
            {
                // The range is written "low-high" and only the first two tokens are read.
                var tokens = zebraWavelength.Split("-");
                var low = RtDataFormat.ToNumberFloat(tokens[0]);
                var high = RtDataFormat.ToNumberFloat(tokens[1]);
                _wavelength = BandNames.FromRange(low, high, _imageHeight);
                if (arguments.GetValueBool("DataRange"))
                {
                    _dataStart = low;
                    _dataEnd = high;
                    // Example: "400-1000" with ImageHeight 4 gives a step of 200, so rows are
                    // offset by 400, 600, 800 and 1000; _dataEnd also raises MaxSignal to 2000
                    // with the default 1000.
                    _dataStep = (high - low) / (_imageHeight - 1);
                }
            }
            else
            {
                _wavelength = BandNames.FromIndex(_imageHeight);
            }
        }

        ImageOption = arguments.GetValue("ImageOption", "RAW");
        var badPixels = arguments.GetValueList<int>("BadPixels") ?? [];
        _badPixels = new BadPixels(
            ZalneTiaHelper.GetBadPixelMap(badPixels.ToArray(), badPixels.Count, _imageWidth, _imageHeight), true);
        // Bad pixels are zeroed once in the loaded frames here, so captures never mask them again;
        // null frame lists are skipped.
        SetBpToValue(DarkFrames, _badPixels, 0);
        SetBpToValue(Frames, _badPixels, 0);
        FieldOfView = arguments.GetValue<int>("FieldOfView", _imageWidth);
        // The one buffer reused for every frame is sized only after both branches have fixed the
        // image dimensions.
        _dataBuffer = new DataBuffer((int)DataSize * _imageWidth * _imageHeight);
    }

    static void SetBpToValue(List<Api.Frames.RawFrame> frames, BadPixels badPixels, float value)
    {
        if (frames == null)
        {
            return;
        }

        // bp.Y indexes the row (band) and bp.X the column of each frame.
        foreach (var bp in badPixels)
        {
            foreach (var frame in frames)
            {
                frame[bp.Y, bp.X] = value;
            }
        }
    }

    public override string BadPixels
    {
        get
        {
            return string.Join(";", _badPixels.ToBadPixelArray(_imageWidth));
        }
    }

    public override void AddSpecificProperties(MetaDictionary dictionary)
    {
        dictionary.Add("FramesToAverage", _framesToAverage);
        dictionary.Add("SerialNumber", SerialNo);
    }

    public override void PreCaptureWarmup(IBreezeProgress progress)
    {
        Thread.Sleep(_warmUpDelay);
    }

    public override void PreCaptureFrames()
    {
        Thread.Sleep(_preCaptureDelay);
        RateKeeper.Reset();
    }

    public override void CaptureFrame()
    {
        CaptureNextFrame(OnFrameCallback);
    }

    private void CaptureNextFrame(OnFrameCallback callback)
    {
        if (callback == null)
        {
            return;
        }
        // The offset is added before capture and FrameNumber is incremented after the callback, so
        // consecutive frames differ by the offset plus one.
        FrameNumber += FrameNumberOffset;
        RateKeeper.WaitIfNeeded();
        // Only CloseShutter counts as dark; TakeReferenceImage and OpenShutter both take the light
        // path.
        bool dark = _state.Equals(StateType.CloseShutter);

        // In Image mode a dark capture with no dark frames falls through to the synthetic path,
        // which under the "MaxSignal" reference mode yields rows of 0.
        if (Mode.Equals("Image") && (!dark || DarkFrames != null))
        {
            if (dark)
            {
                ScaleAndCopy(_dataBuffer, DarkFrames[0], ref darkCopyBuffer);
            }
            else
            {
                // The frame index is the rounded motor position minus offset, clamped to the frame
                // list; e.g. position 7.6 with offset 2 gives 5.6, rounded to 6, or 3 if only 4
                // frames exist, and any negative value gives 0.
                int index = Math.Max(0, Math.Min((int)MathF.Round(MotorPositionWidthOffset), Frames.Count - 1));
                var frame = Frames[index];
                ScaleAndCopy(_dataBuffer, frame, ref rawCopyBuffer);
            }
        }
        else
        {
            float val = GetValue();
            int pos = 0;
            var max = MaxSignal;
            for (int i = 0; i < _imageHeight; i++)
            {
                // Each row is capped at MaxSignal; e.g. value 1000, start 400, step 200 and cap
                // 2000 give 1400 for row 0 and 2000 for row 3 instead of 2600.
                var val2 = System.Math.Min(max, _dataStart + val + i * _dataStep);
                for (int j = 0; j < _imageWidth; j++)
                {
                    // Every column of a row gets the same value and rows are written in order,
                    // matching the Bil interleave; the returned position advances the write
                    // offset.
                    pos = ByteHandler.ToBytesShortLittleEndian(_dataBuffer.Data, pos, (short)val2);
                }
            }
        }

        callback.OnFrame(_dataBuffer, PrecisionTime.UtcTicks, FrameNumber++);
    }

    /// <summary>
    /// Dark and light frames keep separate scaling buffers so each can be reused across captures.
    /// </summary>
    Array darkCopyBuffer;
    Array rawCopyBuffer;
    private void ScaleAndCopy(DataBuffer dataBuffer, Api.Frames.RawFrame frame, ref Array copyBuffer)
    {
        // IntegrationTime divided by 1000 is the scale factor handed to ScaleArray; the default
        // 1000 gives 1 and 500 gives 0.5.
        var integrationTime = IntegrationTime / 1000;
        Buffer.BlockCopy(ArrayScaler.ScaleArray(frame.OrigArray, integrationTime, MaxSignal, ref copyBuffer), 0,
            dataBuffer.Data, 0, frame.FrameSize * (int)frame.DataType);
    }

    float GetValue()
    {
        float value = _state switch
        {
            StateType.CloseShutter => GetReferenceValue(true),
            StateType.TakeReferenceImage => GetReferenceValue(false),
            _ => GetDataValue()
        };

        return value;
    }

    private float GetReferenceValue(bool dark)
    {
        if (ReferenceMode.Equals("MaxSignal"))
        {
            // With the "MaxSignal" reference mode, dark returns 0 and white returns _maxSignal;
            // any other mode returns the motor position for both.
            return dark ? 0 : _maxSignal;
        }

        return MotorPositionWidthOffset;
    }

    private float GetDataValue()
    {
        var value = MotorPositionWidthOffset;
        if (Mode.Equals("Zebra"))
        {
            // Zebra stripes repeat every 20 position units: 0 to under 10 gives 0 and 10 to under
            // 20 gives _maxSignal; e.g. 25 gives remainder 5 and 0, 33 gives 13 and the maximum,
            // and -5 keeps its sign and gives 0.
            return (value % 20) < 10 ? 0 : _maxSignal;
        }

        return value;
    }

    public override string ReMatrix
    {
        get
        {
            if (_zalneTiaHeader != null)
            {
                return Convert.ToBase64String(SimulatorCameraHelper.ToBytes(_zalneTiaHeader.RE));
            }

            // Without a header, the value comes from the first dark frame, scaled into a buffer of
            // its own so the frame buffer is left alone, or is empty if no dark frames were loaded.
            if (DarkFrames == null)
            {
                return "";
            }

            var buffer = new DataBuffer((int)DataSize * _imageWidth * _imageHeight);
            Array copyBuffer = null;
            ScaleAndCopy(buffer, DarkFrames[0], ref copyBuffer);
            return Convert.ToBase64String(SimulatorCameraHelper.Normalize(this, buffer.Data));
        }
    }

    public override ZalneTiaHeader BinaryHeader
    {
        get
        {
            // A header is built only when the BinaryHeader argument was set.
            if (!_createBinaryHeader) return null;

            return SimulatorCameraHelper.CreateHeader(this, _badPixels);
        }
    }

    /// <summary>
    /// With no motor the position reads as 0, so the result is just minus _offset.
    /// </summary>
    public float MotorPositionWidthOffset => (Motor?.Position ?? 0) - _offset;

    public override void PostCaptureFrames()
    {
    }
    /// <summary>
    /// Moves the shared motor to an absolute location with a 60 second limit; Motor must have been
    /// created by an Initialize first.
    /// </summary>
    public static void Move(float location, float speed = 100)
    {
        Motor.Move(location, MotorDriveMode.Absolute, MotorDirection.Forward, speed, new Time.Seconds(60));
    }

    public override float IntegrationTime
    {
        get => _integrationTime;
        set => _integrationTime = CorrectIntegrationTimeFromFramePeriod(value);
    }

    public sealed override float FrameRate
    {
        get => (float)RateKeeper.Fps;
        set
        {
            // The rate is clamped to between 1 and _maxFrameRate before integration time is
            // re-clamped, since that correction reads FrameRate and a shorter period may no longer
            // fit the old time.
            RateKeeper.UpdateFrameRate(MathF.Max(1, MathF.Min(_maxFrameRate, value)));
            _integrationTime = CorrectIntegrationTimeFromFramePeriod(IntegrationTime);
        }
    }

    private float CorrectIntegrationTimeFromFramePeriod(float integrationTime)
    {
        float timePeriodMs = new FrameRate(FrameRate).FramePeriodFloat();
        // Integration time is kept between 1 and the frame period minus readout; with period 10
        // and readout 2, a request of 20 becomes 8, and the lower bound of 1 wins if readout
        // exceeds the period.
        return MathF.Max(1, MathF.Min(integrationTime, timePeriodMs - _readoutTime));
    }

    public sealed override float MaxFrameRate => _maxFrameRate;

    public sealed override string ReadoutTime => _readoutTime.ToString();

    public override int ImageWidth => _imageWidth;
    public override int ImageHeight => _imageHeight;

    public override string Wavelengths => _wavelength.ToWavelength();

    /// <summary>
    /// Without header bands, default RGB bands are derived from the band count.
    /// </summary>
    public override string RgbBands => _rgbBands?.ToCommaSeparatedString() ??
                                       Api.Util.Type.RgbBands.FromDefault(new BandCount(ImageHeight)).ToCommaSeparatedString();

    /// <summary>
    /// _dataEnd is added so rows offset by the data range still fit under the cap; DataIgnoreValue
    /// is this rounded up.
    /// </summary>
    public override float MaxSignal => _dataEnd + _maxSignal;
    public override int? DataIgnoreValue => (int)MathF.Ceiling(MaxSignal);

    public override float Temperature => 20.0f;
    public override DataSize DataSize => DataSize.Int16;
    public override Interleave Interleave => Interleave.Bil;

    public override string GetName => "CameraIndexSampleMover";
    public override string GetCameraType => _cameraType;
    public override bool Shutter => true;
    public override int FramesToAverage => _framesToAverage;

    public static CameraTypeItem[] GetAvailableDevices(CommandArgs args)
    {
        // An optional delay before listing devices, skipped when zero or unset.
        var initTime = args.GetValueInt("InitiateAvailableDevicesTime");
        if (initTime > 0)
        {
            ThreadUtil.Sleep(initTime);
        }

        return new[] { new CameraTypeItem(args.GetValue("CameraType", "FileReader")) };
    }

    public static string[] GetModes(CommandArgs args)
    {
        var initTime = args.GetValueInt("InitiateModesTime");
        if (initTime > 0)
        {
            ThreadUtil.Sleep(initTime);
        }

        return new[] { "0#Mode 1", "1#Mode 2" };
    }

    public override string SerialNo => "12340";
    
    public int ModeId { get; private set; }
    
    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            // Because Motor is static, this stops it for every other instance too; the next
            // Initialize creates a new one.
            if (disposing)
            {
                Motor?.Dispose();
                Motor = null;
            }
        }

        base.Dispose(disposing);
    }
    
    public string GetMode() => ModeId.ToString();

    public int GetModeId() => ModeId;

    /// <summary>
    /// Mode 0 keeps the field of view at the image width, and any other id doubles it, e.g. 320
    /// becomes 640.
    /// </summary>
    public void SetModeId(int modeId)
    {
        ModeId = modeId;
        if (modeId == 0)
        {
            FieldOfView = _imageWidth;
        }
        else
        {
            FieldOfView = _imageWidth * 2; // 2xBinning
        }
    }
}
