/*
 * Drives a color camera through the peak library, either as a snapshot camera or as a line scanner
 * built from a thin sensor band, and exposes its GenICam nodes (exposure, gains, trigger, binning,
 * ROI) as properties through a node-map service. Initialize opens the device by the serial number
 * at the end of the camera type string, then Configure loads a user set and applies ROI, trigger
 * and gain arguments. PreCaptureFrames prepares the output buffer and stream buffers and starts
 * acquisition. CaptureFrame then waits for a buffer, debayers it to BGR and passes band-separated
 * rows to the frame callback, and PostCaptureFrames releases the stream. The State property,
 * switched by the shutter and reference hooks, decides whether captured pixels or a prefilled
 * constant are delivered.
 */
using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using OpenCvSharp;
using peak;
using peak.core;
using NLog;
using LogLevel = NLog.LogLevel;
using Size = OpenCvSharp.Size;

namespace Jallavia.Hardware.IDS;

public class IDSCamera : Camera
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private bool _isDisposed;
    /// <summary>
    /// Bytes per output sample; _dataWidth is this times the width and gives the byte length of one
    /// band in the result buffer.
    /// </summary>
    private const int DataSizeInt = 2;
    /// <summary>
    /// Wraps the first node map of the current remote device and is replaced in Initialize,
    /// ReInitialize and the reconnect handler. Most properties use it without a null check, so
    /// Initialize must run first.
    /// </summary>
    private INodeMapService _nodeMapService;
    private DataStream? _dataStream;
    private peak.core.Device? _device;
    private DeviceManagerHolder? _deviceManagerHolder;
    /// <summary>
    /// Output frame reused for every callback; ReadDataToBuffer writes three bands, one after
    /// another, into it.
    /// </summary>
    private DataBuffer? _resultFrameDataBuffer;
    /// <summary>
    /// Keeps the output byte array at a fixed address during capture; PostCaptureFrames frees it.
    /// </summary>
    private GCHandle _pinnedDataBuffer;
    /// <summary>
    /// Set from the IsSnapshot argument; it selects the user set, the ROI handling, the rate node
    /// and the capture path.
    /// </summary>
    private bool _isSnapShot;
    /// <summary>
    /// Full-ROI BGR image that every captured raw buffer is debayered into.
    /// </summary>
    private Mat? _rgbImage;
    /// <summary>
    /// One-row image that line-scan mode averages the debayered ROI into.
    /// </summary>
    private Mat? _lineScanImage;
    private int _imageWidth;
    private int _rgbImageHeight;
    private int _dataWidth;
    private string? _cameraId;

    public override bool HasIGenSettings => true;

    public override bool NormalizeMin => false;

    public override DataSize DataSize => DataSize.Short;

    public override bool HasReference => false;
    
    private string DeviceType { get; set; } = "";
    
    public IDSCamera(IRuntime runtime) : base(runtime) { }

    /// <summary>
    /// Adds one warning when the reconnect flag reads false, and also when reading it throws,
    /// because the exception is swallowed and the flag stays false.
    /// </summary>
    private IEnumerable<string> GetIdsWarnings()
    {
        var warnings = new List<string>();
        //Check for connection warnings
        var reconnectsOn = false;
        try
        {
            reconnectsOn = _nodeMapService.GetValueBool("IsReconnectEnabled");
        }
        catch (Exception)
        {
            // ignored
        }

        if (!reconnectsOn)
        {
            warnings.Add(
                "No reconnect=Camera does not support automatic reconnect. This can cause interruptions.");
        }

        return warnings;
    }

    public override int ImageWidth => _nodeMapService.GetValueInt("Width");

    public override int ImageLines => _nodeMapService.GetValueInt("Height");
    
    /// <summary>
    /// Fixed at three, matching the three bands ReadDataToBuffer writes per row.
    /// </summary>
    public override int ImageHeight => 3;

    public override string Wavelengths => "450;530;600";

    public override string SerialNo => _nodeMapService.GetValueString("DeviceSerialNumber");

    public int GevScpsPacketSize
    {
        get => _nodeMapService.GetValueInt("GevSCPSPacketSize");
        set => _nodeMapService.SetValue("GevSCPSPacketSize", value);
    }

    public override float IntegrationTime
    {
        get => _nodeMapService.GetValueFloat("ExposureTime");
        set => _nodeMapService.SetValue("ExposureTime", value);
    }

    public override float FrameRate
    {
        get => _nodeMapService.GetValueFloat("AcquisitionFrameRate");
        // Line-scan mode doubles the value and writes it to the line-rate node, so a requested 100
        // becomes 200. Snapshot mode writes the value unchanged to the frame-rate node.
        set
        {
            var name = _isSnapShot
                ? "AcquisitionFrameRate"
                : "AcquisitionLineRate";

            if (!_isSnapShot)
            {
                value *= 2;
            }

            _nodeMapService.SetValue(name, value);
        }
    }

    public override float Temperature => _nodeMapService.GetValueFloat("DeviceTemperature");

    public override float MaxSignal => 255;
    public override Interleave Interleave => Interleave.Bil;

    public override string GetName => "IDS Camera";

    public override string GetCameraType => DeviceType;
    /// <summary>
    /// Bands are written as B, G, R (0, 1, 2), so listing 2;1;0 gives red, green, blue.
    /// </summary>
    public override string RgbBands => "2;1;0";

    public float AnalogGain
    {
        get => GetGain("AnalogAll");
        set => SetGain("AnalogAll", value);
    }

    public float DigitalAllGain
    {
        get => GetGain("DigitalAll");
        set => SetGain("DigitalAll", value);
    }
    
    public float DigitalRedGain
    {
        get => GetGain("DigitalRed");
        set => SetGain("DigitalRed", value);
    }
    
    public float DigitalGreenGain
    {
        get => GetGain("DigitalGreen");
        set => SetGain("DigitalGreen", value);
    }
    
    public float DigitalBlueGain
    {
        get => GetGain("DigitalBlue");
        set => SetGain("DigitalBlue", value);
    }

    /// <summary>
    /// Gain is addressed through GainSelector, so the selector must be written first for the Gain
    /// write to reach that channel. GetGain does the same, so reading a gain also changes the
    /// selector.
    /// </summary>
    private void SetGain(string gainSelector, float value)
    {
        _nodeMapService.SetValue("GainSelector", gainSelector);
        _nodeMapService.SetValue("Gain", value);
    }

    private float GetGain(string gainSelector)
    {
        _nodeMapService.SetValue("GainSelector", gainSelector);
        return _nodeMapService.GetValueFloat("Gain");
    }
    
    public bool TriggerMode
    {
        // Any enum value other than "On" reads as false.
        get => _nodeMapService.GetCurrentEnumValue("TriggerMode") == "On";
        set => _nodeMapService.SetValue("TriggerMode", value ? "On" : "Off");
    }

    public float TriggerDelay
    {
        get => _nodeMapService.GetValueFloat("TriggerDelay");
        set => _nodeMapService.SetValue("TriggerDelay", value);
    }
    
    public float TriggerControlledExposureTimeMax
    {
        get => _nodeMapService.GetValueFloat("TriggerControlledExposureTimeMax");
        set => _nodeMapService.SetValue("TriggerControlledExposureTimeMax", value);
    }
    
    public float TriggerControlledExposureTimeMin
    {
        get => _nodeMapService.GetValueFloat("TriggerControlledExposureTimeMin");
        set => _nodeMapService.SetValue("TriggerControlledExposureTimeMin", value);
    }

    public string TriggerActivation
    {
        get => _nodeMapService.GetCurrentEnumValue("TriggerActivation");
        set => _nodeMapService.SetValue("TriggerActivation", value);
    }
    
    public string TriggerSource
    {
        get => _nodeMapService.GetCurrentEnumValue("TriggerSource");
        set => _nodeMapService.SetValue("TriggerSource", value);
    }
    
    public string TriggerSelector
    {
        get => _nodeMapService.GetCurrentEnumValue("TriggerSelector");
        set => _nodeMapService.SetValue("TriggerSelector", value);
    }

    public override int BinningSpatial
    {
        get => _nodeMapService.GetValueInt("BinningHorizontal");
        set => _nodeMapService.SetValue("BinningHorizontal", value);
    }

    public override int BinningSpectral
    {
        get => _nodeMapService.GetValueInt("BinningVertical");
        set => _nodeMapService.SetValue("BinningVertical", value);
    }

    public int OffsetY
    {
        get => _nodeMapService.GetValueInt("OffsetY");
        set => _nodeMapService.SetValue("OffsetY", value);
    }

    public override string SpatialROI
    {
        // Returns empty when the ROI spans the full width. Otherwise it returns "start-end" with
        // an exclusive end, so OffsetX 64 and Width 512 give "64-576".
        get
        {
            var offset = _nodeMapService.GetValueInt("OffsetX");

            if (offset == 0 && ImageWidth == _nodeMapService.GetValueInt("WidthMax"))
            {
                return "";
            }

            return $"{offset}-{offset + ImageWidth}";
        }
        set
        {
            // An empty value restores offset 0 and the maximum width.
            if (string.IsNullOrEmpty(value))
            {
                Logger.Debug("Clearing Spatial X ROI");
                _nodeMapService.SetValue("OffsetX", 0);
                _nodeMapService.SetValueMaximum("Width");
            }
            else
            {
                var startEndStrings = value.Split("-");
                // A non-numeric part makes int.Parse throw. A value without "-" yields one
                // element, and startEnd[1] then throws.
                var startEnd = startEndStrings.Select(int.Parse).ToList();

                var startOffset = startEnd[0];
                var incrementAmount = _nodeMapService.GetDataTypeSettings("OffsetX").Inc;
                // With an increment of 8, a start of 60 is rejected and 64 is accepted.
                if (startOffset % incrementAmount != 0)
                {
                    throw new CodedException(CodedMessage.IDSError,
                        $"Starting X position must be in increments of {(int)incrementAmount}");
                }

                var desiredWidth = startEnd[1] - startOffset;
                var maxWidth = _nodeMapService.GetValueInt("WidthMax");
                // Only the width is compared with WidthMax here; start plus width is not checked
                // in this code.
                if (maxWidth < desiredWidth)
                {
                    throw new CodedException(CodedMessage.IDSError,
                        $"Desired width of X ROI ({desiredWidth}) is greater than max width ({maxWidth})");
                }

                Logger.Debug($"Setting Spatial X ROI to {value} offsetX:{startOffset} width:{desiredWidth}");
                // Width is written before OffsetX; the same order is used for the Y axis.
                _nodeMapService.SetValue("Width", desiredWidth);
                _nodeMapService.SetValue("OffsetX", startOffset);
            }
        }
    }

    public string SpatialROIY
    {
        // Same scheme as SpatialROI but on OffsetY and Height, with the same parse, increment and
        // maximum checks.
        get
        {
            var offset = _nodeMapService.GetValueInt("OffsetY");

            if (offset == 0 && ImageLines == _nodeMapService.GetValueInt("HeightMax"))
            {
                return "";
            }

            return $"{offset}-{offset + ImageLines}";
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                Logger.Debug("Clearing Spatial Y ROI");
                _nodeMapService.SetValue("OffsetY", 0);
                _nodeMapService.SetValueMaximum("Height");
            }
            else
            {
                var startEndStrings = value.Split("-");
                var startEnd = startEndStrings.Select(int.Parse).ToList();

                var startOffset = startEnd[0];
                var incrementAmount = _nodeMapService.GetDataTypeSettings("OffsetY").Inc;
                if (startOffset % incrementAmount != 0)
                {
                    throw new CodedException(CodedMessage.IDSError,
                        $"Starting Y position must be in increments of {(int)incrementAmount}");
                }

                var desiredHeight = startEnd[1] - startOffset;
                var maxHeight = _nodeMapService.GetValueInt("HeightMax");
                if (maxHeight < desiredHeight)
                {
                    throw new CodedException(CodedMessage.IDSError,
                        $"Desired height of Y ROI ({desiredHeight}) is greater than max Height ({maxHeight})");
                }

                Logger.Debug($"Setting Spatial Y ROI to {value} offsetY:{startOffset} height:{desiredHeight}");
                _nodeMapService.SetValue("Height", desiredHeight);
                _nodeMapService.SetValue("OffsetY", startOffset);
            }
        }
    }

    /// <summary>
    /// Lists each serial number once, labelled "&lt;interface&gt; S/N: &lt;serial&gt;", with double
    /// quotes in the interface name turned into single quotes. Initialize takes the text after the
    /// last space as the serial, so this label format is what makes selection work. Library.Close
    /// runs even if enumeration throws.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
    {
        try
        {
            using var deviceManagerHolder = DeviceManagerHolder.GetInstance();
            //Show Interface name and serial number of the Devices
            return deviceManagerHolder.DeviceManager.Devices()
                .Select(deviceDescriptor =>
                    (InterfaceName: deviceDescriptor.ParentInterface().DisplayName(), SerialNumber: deviceDescriptor.SerialNumber())).ToList()
                .DistinctBy(ds => ds.SerialNumber)
                .Select(ds => new CameraTypeItem(ds.InterfaceName.Replace('"','\'') + " S/N: " + ds.SerialNumber)).ToArray();
        }
        finally
        {
            //Close the peak library
            Library.Close();
        }
    }

    /// <summary>
    /// Shared by the shutter hooks and capture. WhiteReference copies real pixels, DistroCorrection
    /// makes PreCaptureFrames prefill the output with MaxSignal, and DarkReference reports the
    /// shutter as closed.
    /// </summary>
    public StateType State
    {
        get;
        set;
    }
    
    public override bool Shutter => State == StateType.DarkReference;
    
    /// <summary>
    /// No hardware shutter is driven; opening and closing only change State.
    /// </summary>
    public override void OpenShutter()
    {
        State = StateType.WhiteReference;
    }

    public override void CloseShutter()
    {
        State = StateType.DarkReference;
    }

    public override void OnTakeWhiteReference()
    {
        State = StateType.DistroCorrection;
    }

    public override void OnWhiteReferenceTaken()
    {
        State = StateType.WhiteReference;
    }

    /// <summary>
    /// Both reference counts are fixed at one frame.
    /// </summary>
    public override int? WhiteReferenceFrameCountOverride => 1;
    public override int? DarkReferenceFrameCountOverride => 1;

    public override string FormattedCameraType
    {
        get
        {
            return _nodeMapService.GetValueString("DeviceFamilyName");
        }
    }

    public override DataTypeSettings GetDataTypeSettings(string propName)
    {
        // With no node-map service this returns settings of false and NaN instead of throwing.
        return _nodeMapService?.GetDataTypeSettings(propName) ?? new DataTypeSettings(false, Double.NaN, Double.NaN, Double.NaN);
    }

    public override CameraCaptureType Type => _isSnapShot
        ? CameraCaptureType.Snapshot
        : CameraCaptureType.LineScan;


    /// <summary>
    /// Disposes the holder and the device, then reopens through GetDeviceDescriptor. That call
    /// obtains a new holder and subscribes the callbacks on it. Any failure is logged and rethrown
    /// as a coded exception without its stack.
    /// </summary>
    public void ReInitialize()
    {
        try
        {
            _deviceManagerHolder?.Dispose();
            _device?.Dispose();

            _device = GetDeviceDescriptor().OpenDevice(DeviceAccessType.Control);
            _nodeMapService = new NodeMapService(this)
            {
                NodeMap = _device.RemoteDevice().NodeMaps()[0]
            };
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Failed to reinitialize IDS peak");
            throw new CodedException(CodedMessage.IDSError, e, LogType.MsgOnlyNoStack);
        }
    }
    
    
    // Callback for DeviceFound
    private void OnDeviceFound(object sender, DeviceDescriptor foundDevice)
    {
        // Write a message as log output
        Logger.Info("Found-Device-Callback: Key=" + foundDevice.Key());
    }

    // Callback for DeviceLost
    private void OnDeviceLost(object sender, string deviceKey)
    {
        // Write a message as log output
        Logger.Info("Lost-Device-Callback: Key=" + deviceKey);
    }

    // Callback for DeviceDisconnected
    private void OnDeviceDisconnected(object sender, DeviceDescriptor disconnectedDevice)
    {
        // Write a message as log output
        Logger.Info("Disconnected-Device-Callback: Key=" + disconnectedDevice.Key());
    }

    // Callback for DeviceReconnected
    // When this callback is received, check the reconnect information to figure out if the device was successfully reconnected.
    private void OnDeviceReconnected(object sender, DeviceDescriptor reconnectedDevice, DeviceReconnectInformation reconnectInformation)
    {
        // Write a message as log output
        Logger.Info($"Reconnected-Device-Callback:\n" +
                    $"\tKey={reconnectedDevice.Key()}\n" +
                    $"\tReconnectSuccessful: {reconnectInformation.IsSuccessful()}\n" +
                    $"\tRemoteDeviceAcquisitionRunning: {reconnectInformation.IsRemoteDeviceAcquisitionRunning()}\n" +
                    $"\tRemoteDeviceConfigurationRestored: {reconnectInformation.IsRemoteDeviceConfigurationRestored()}\n");

        // Check the reconnect status to see if the reconnect was successful and if everything was restored.
        if (reconnectInformation.IsSuccessful())
        {
            // A successful reconnect needs no buffer or acquisition changes.
            return;
        }

        // If the reconnect was not successful, the camera has most likely been (re-)connected with new parameters.
        // Or, the camera might have been physically disconnected for too long.
        // Make sure the acquisition properties are adjusted accordingly.
        EnsureCompatibleBuffersAndRestartAcquisition(reconnectedDevice, reconnectInformation);
    }

    // Callback for DeviceListChanged
    private void OnDeviceListChanged(object sender)
    {
        // Write a message as log output
        Logger.Debug("Device-List-Changed-Callback");
    }
    
    // Get a device descriptor for the specified Serial Number from the device manager.
    private DeviceDescriptor GetDeviceDescriptor()
    {
        // Each call takes a holder and subscribes the callbacks again; Dispose unsubscribes from
        // the holder held at that time.
        _deviceManagerHolder = DeviceManagerHolder.GetInstance();
        var deviceManager = _deviceManagerHolder.DeviceManager;
        
        deviceManager.DeviceFoundEvent += OnDeviceFound;
        deviceManager.DeviceLostEvent += OnDeviceLost;
        deviceManager.DeviceDisconnectedEvent += OnDeviceDisconnected;
        deviceManager.DeviceReconnectedEvent += OnDeviceReconnected;
        deviceManager.DeviceListChangedEvent += OnDeviceListChanged;

        // A serial number can appear more than once, which is also why GetAvailableDevices
        // deduplicates. Zero matches throw, one match is taken, and several matches are ordered by
        // the port model name in descending order before taking the first.
        var numDevices = deviceManager.Devices().Count(d => d.SerialNumber() == _cameraId);

        DeviceDescriptor deviceDescriptor = numDevices switch
        {
            0 => throw new CodedException(CodedMessage.IDSError, "No device with Serial Number: " + _cameraId),
            1 => deviceManager.Devices().Single(d => d.SerialNumber() == _cameraId),
            _ => deviceManager
                .Devices()
                .Where(d => d.SerialNumber() == _cameraId)
                .OrderByDescending(d => d.ParentInterface().ParentSystem().Port().ModelName()).First()
        };

        // The check happens before OpenDevice, so the user gets a clear message when another
        // process holds control access.
        if (!deviceDescriptor.IsOpenable(DeviceAccessType.Control))
        {
            throw new CodedException(CodedMessage.IDSError,"Device not available for remote control, close all other application accessing the device");
        }
        
        return deviceDescriptor;
    }
    
    public override void Initialize(CommandArgs arguments)
    {
        // A missing CameraType throws before the library is initialized.
        DeviceType = arguments.GetValueOrThrowException("CameraType");
        _isSnapShot = arguments.GetValueBool("IsSnapshot", false);

        _cameraId = DeviceType.Split(" ").Last();
        // Must run before GetDeviceDescriptor uses the device manager.
        Library.Initialize();
        
        Logger.Info("Connecting to camera S/N: " + _cameraId + " using IDS peak library version." + Library.Version());

        _device = GetDeviceDescriptor().OpenDevice(DeviceAccessType.Control);
        _nodeMapService = new NodeMapService(this)
        {
            NodeMap = _device.RemoteDevice().NodeMaps()[0]
        };

        // Configure needs the node map assigned just above.
        Configure(arguments);

        // Interface and reconnect warnings are optional; if anything here throws, Warnings is left
        // as it was.
        try
        {
            var ipAddress = _device.ParentInterface().NodeMaps()[0]
                .TryFindNodeInteger("GevInterfaceSubnetIPAddress").Value();
            Warnings = string.Join("; ", EthernetCameraUtils.GetEthernetWarnings((long?)ipAddress, EthernetCameraUtils.Driver.Ids).Concat(GetIdsWarnings()));
        }
        catch (Exception)
        {
            // Ignored
        }
    }

    /// <summary>
    /// No frames are ignored before capture, so this returns at once.
    /// </summary>
    public override void WaitUntilIgnoredFrames()
    {
    }

    private void Configure(CommandArgs arguments)
    {
        // The throughput limit is set to its maximum before the user set is loaded.
        _nodeMapService.SetValueMaximum("DeviceLinkThroughputLimit");
        //Load the user set for the capture mode
        var settingName = _isSnapShot ? "Default" : "Linescan";
        // The user set is loaded only when the selector differs. All later writes happen after the
        // load, so the load cannot overwrite ROI, trigger or gain settings.
        if (_nodeMapService.GetCurrentEnumValue("UserSetSelector") != settingName)
        {
            Logger.Debug("Setting UserSetSelector to: " + settingName);
            _nodeMapService.SetValue("UserSetSelector", settingName);
            _nodeMapService.ExecuteCommand("UserSetLoad");
        }
        EnableReconnect();

        if (_isSnapShot)
        {
            SpatialROI = arguments.GetValue("SpatialROIX");
            SpatialROIY = arguments.GetValue("SpatialROIY");
        }
        else
        {
            // Line-scan mode reads a 4-row band starting at the OffsetY argument, or 760 when it
            // is absent. Those rows are later averaged into one line.
            _nodeMapService.SetValue("OffsetY", arguments.GetValueInt("OffsetY", 760));
            _nodeMapService.SetValue("Height", 4);
            SpatialROI = arguments.GetValue("SpatialROIX");
        }
        
        // The selector is written first because activation, delay, source and mode apply to the
        // selected trigger. Missing selector, activation or source arguments throw.
        TriggerSelector = arguments.GetValueOrThrowException("TriggerSelector");
        TriggerActivation = arguments.GetValueOrThrowException("TriggerActivation");
        TriggerDelay = arguments.GetValueFloat("TriggerDelay", 0);
        TriggerSource = arguments.GetValueOrThrowException("TriggerSource");
        TriggerMode = arguments.GetValueBool("TriggerMode", false);

        SetAllGains(arguments);
        
        // Auto exposure is switched off so IntegrationTime governs. A non-Timed exposure mode is
        // only logged, not changed.
        _nodeMapService.SetValue("ExposureAuto", "Off");
        if (_nodeMapService.GetCurrentEnumValue("ExposureMode") != "Timed")
        {
            Logger.Warn("ExposureMode is not managed by TriggerSelector");
        }

        try
        {
            // A failure here, for example when the node is absent, is only logged.
            _nodeMapService.SetValueMaximum("GevSCPSPacketSize");
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Error trying to configure max GEV size");

        }
    }

    /// <summary>
    /// Returns early when the node is missing or already on; a failed write is only logged.
    /// </summary>
    private void EnableReconnect()
    {
        if (!_nodeMapService.HasNode("ReconnectEnable"))
        {
            Logger.Warn("ReconnectEnable not found");
            return;
        }
        if (_nodeMapService.GetValueBool("ReconnectEnable"))
        {
            return;
        }
        try
        {
            _nodeMapService.SetValue("ReconnectEnable", true);
        }
        catch
        {
            Logger.Warn("Could not enable reconnect");
        }
    }
    
    /// <summary>
    /// Reattaches the node map to the reconnected device. It compares PayloadSize with the size of
    /// the first announced buffer. On a mismatch it stops grabbing if running, discards and revokes
    /// all buffers, and announces max(minimum required, previous count) buffers of the new size. It
    /// then restarts grabbing if it was running.
    /// </summary>
    private void EnsureCompatibleBuffersAndRestartAcquisition(DeviceDescriptor reconnectedDevice,
        DeviceReconnectInformation reconnectInformation)
    {
        Logger.Info("EnsureCompatibleBuffersAndRestartAcquisition");
        _device = reconnectedDevice.OpenedDevice();
        _nodeMapService = new NodeMapService(this)
        {
            NodeMap = _device.RemoteDevice().NodeMaps()[0]
        };
        var dataStream = _device.DataStreams()[0].OpenedDataStream();
        var expectedPayloadSize = (uint)_nodeMapService.GetValueInt("PayloadSize");
        var announcedBufferSize = dataStream.AnnouncedBuffers()[0].Size();

        if (expectedPayloadSize != announcedBufferSize)
        {
            Logger.Debug("PayloadSize has changed. Reallocating buffers...");
            var isAcquisitionRunning = dataStream.IsGrabbing();
            if (isAcquisitionRunning)
            {
                dataStream.StopAcquisition();
            }

            dataStream.Flush(DataStreamFlushMode.DiscardAll);

            var numAnnouncedBuffers = dataStream.AnnouncedBuffers().Count;

            foreach (var buffer in dataStream.AnnouncedBuffers())
            {
                dataStream.RevokeBuffer(buffer);
            }

            var numBuffersMinRequired = Math.Max((long)dataStream.NumBuffersAnnouncedMinRequired(), numAnnouncedBuffers);
            for(var i = 0; i < numBuffersMinRequired; i++)
            {
                var buffer = dataStream.AllocAndAnnounceBuffer(expectedPayloadSize);
                dataStream.QueueBuffer(buffer);
            }

            if (isAcquisitionRunning)
            {
                dataStream.StartAcquisition();
            }
        }

        // Starts the remote acquisition again only if the device reports it is not running.
        if (!reconnectInformation.IsRemoteDeviceAcquisitionRunning())
        {
            _nodeMapService.ExecuteCommand("AcquisitionStart");
        }
    }
    
    private void SetAllGains(CommandArgs arguments)
    {
        // Pairs each argument key with its GainSelector value.
        var gainsMap = new List<(string, string)>
        {
            ("AnalogGain", "AnalogAll"),
            ("DigitalAllGain","DigitalAll"),
            ("DigitalRedGain","DigitalRed"),
            ("DigitalGreenGain","DigitalGreen"),
            ("DigitalBlueGain","DigitalBlue")
        };
        
        foreach (var gain in gainsMap)
        {
            var key = gain.Item1;
            var gainSelector = gain.Item2;
            SetGain(key, gainSelector, arguments);
        }
    }

    private void SetGain(string key, string gainSelector, CommandArgs arguments)
    {
            var value = arguments.GetValueFloat(key, -1);
            // A missing key returns -1, and any value within 0.1 of -1 counts as absent. For
            // example, -1.05 is skipped and -0.8 is written.
            if (Math.Abs(value - -1) <= .1) return;
            _nodeMapService.SetValue("GainSelector", gainSelector);
            _nodeMapService.SetValue("Gain", value);
    }

    public override void PreCaptureFrames()
    {
        FrameNumber = 1;
        _imageWidth = ImageWidth;
        // For a width of 1024, one band spans 2048 bytes and the G and R bands start at 2048 and
        // 4096.
        _dataWidth = DataSizeInt * _imageWidth;
        var payloadSize = _nodeMapService.GetValueInt("PayloadSize");
      
        _rgbImageHeight = ImageLines;
        _rgbImage = new Mat(_rgbImageHeight, _imageWidth, MatType.CV_8UC3);
        if (!_isSnapShot)
        {
            _lineScanImage = new Mat(1, _imageWidth, MatType.CV_8UC3);
        }
        _resultFrameDataBuffer = new DataBuffer(ImageWidth * 3 * (int)DataSize);
        
        // In DistroCorrection every 2-byte sample is prefilled with MaxSignal (255) in machine
        // byte order. ReadDataToBuffer writes nothing in this state, so every callback receives
        // this constant frame.
        if (State == StateType.DistroCorrection)
        {
            var maxSignal = BitConverter.GetBytes((short)MaxSignal);
            for (var i = 0; i < _resultFrameDataBuffer.Data.Length; i+= 2)
            {
                _resultFrameDataBuffer.Data[i] = maxSignal[0];
                _resultFrameDataBuffer.Data[i+1] = maxSignal[1];
            }
        }
        
        // Stays pinned until PostCaptureFrames frees it, so each PreCaptureFrames needs a matching
        // PostCaptureFrames.
        _pinnedDataBuffer = GCHandle.Alloc(_resultFrameDataBuffer.Data, GCHandleType.Pinned);
        
        _dataStream = _device.DataStreams()[0].OpenDataStream();
        // Buffers left from an earlier session are discarded and revoked before new ones sized to
        // the current PayloadSize are announced and queued.
        _dataStream.Flush(DataStreamFlushMode.DiscardAll);

        foreach (var buffer in _dataStream.AnnouncedBuffers())
        {
            _dataStream.RevokeBuffer(buffer);
        }
        
        var minBuffers = _dataStream.NumBuffersAnnouncedMinRequired();
        for (var i = 0; i < (long) minBuffers; ++i)
        {
            var buffer = _dataStream.AllocAndAnnounceBuffer((uint) payloadSize);
            _dataStream.QueueBuffer(buffer);
        }
        // Set to 1 while streaming; PostCaptureFrames resets it to 0.
        _nodeMapService.SetValue("TLParamsLocked", 1);
        // The host stream is started before the remote AcquisitionStart command.
        _dataStream.StartAcquisition(AcquisitionStartMode.Default, DataStream.INFINITE_NUMBER);
        _nodeMapService.ExecuteCommand("AcquisitionStart");
    }

    public override void CaptureFrame()
    {
        // Nothing is captured without an open stream.
        if (_dataStream == null)
        {
            return;
        }

        if (State == StateType.WhiteReference)
        {
            // With a motor that has not reached Offset, the white-reference frame is skipped; no
            // motor (null) does not skip.
            if (CurrentMotor?.IsPositionReached(this, Offset) == false)
            {
                return;
            }
        }

        // Blocks until a filled buffer arrives or the 5000 timeout passes.
        var buffer = _dataStream.WaitForFinishedBuffer((peak.core.Timeout)5000);
        
        // Convert to BGR
        Cv2.CvtColor(
            InputArray.Create(
                Mat.FromPixelData(_rgbImageHeight, _imageWidth, MatType.CV_8UC1, buffer.BasePtr())),
                _rgbImage, ColorConversionCodes.BayerBG2BGR);
        
        // In snapshot mode each image row becomes one callback frame, and FrameNumber advances per
        // row. A false return from the callback stops the remaining rows. Temperature is read once
        // per image.
        if (_isSnapShot)
        {
            var frameStep = _rgbImage.Step();

            var temp = Temperature;
            for (var i = 0; i < _rgbImageHeight; i++)
            {
                ReadDataToBuffer(_rgbImage, i, frameStep);
                if (!OnFrameCallback.OnFrame(_resultFrameDataBuffer, PrecisionTime.UtcTicks, FrameNumber,0,temp))
                {
                    break;
                }
                FrameNumber++;
            }
            CurrentMotor?.SignalMovement();
        }
        else
        {
            // Area interpolation down to one row averages each column of the band, giving one
            // callback per buffer.
            Cv2.Resize(_rgbImage, _lineScanImage, new Size(_imageWidth, 1), 0, 0, InterpolationFlags.Area);
            
            ReadDataToBuffer(_lineScanImage);
            OnFrameCallback.OnFrame(_resultFrameDataBuffer, PrecisionTime.UtcTicks, FrameNumber++);
        }

        // The Bayer Mat pointed straight into this buffer, so the buffer can be requeued only
        // after conversion and copying.
        _dataStream.QueueBuffer(buffer);
    }

    /// <summary>
    /// Only WhiteReference copies pixels; other states keep the buffer as prefilled or last
    /// written. For pixel x, B goes to byte 2x, G to 2x+_dataWidth and R to 2x+2*_dataWidth. Only
    /// the low byte of each short is written. With width 1024 and x=10, that gives bytes 20, 2068
    /// and 4116.
    /// </summary>
    private unsafe void ReadDataToBuffer(in Mat cvImage, int row = 0, long frameStep = 0)
    {
        // References keep the prefilled buffer contents
        if (State != StateType.WhiteReference)
        {
            return;
        }
        // The row start is the image data pointer plus row times the row step; line scan uses row
        // 0.
        var ptr = (byte*)(cvImage.Data + row * frameStep);
        fixed (byte* pDest = _resultFrameDataBuffer.Data)
        {
            for (var x = 0; x < _imageWidth; x++)
            {
                // Separate bands are still interleaved [pixel1 B][pixel1 G][pixel1 R][pixel2 B][pixel2 G][pixel2 R]...
                var pixel = (Vec3b*)(ptr + x * sizeof(Vec3b));
                var xValue = x * DataSizeInt;
                pDest[xValue] = pixel->Item0;
                pDest[xValue + _dataWidth] = (*pixel).Item1;
                pDest[xValue + 2 * _dataWidth] = (*pixel).Item2;
            }
        }
    }
    
    public override void PostCaptureFrames()
    {
        // The remote acquisition is stopped first. KillWait then releases any thread blocked in
        // WaitForFinishedBuffer.
        _nodeMapService.ExecuteCommand("AcquisitionStop");
        
        if (_dataStream is not null)
        {
            try
            {
                _dataStream.KillWait();
                try
                {
                    _dataStream.StopAcquisition(AcquisitionStopMode.Default);
                }
                catch (Exception e) when (e.Message.Contains("Stream is not started"))
                {
                    Logger.Debug(e, "Stream not started, ignore and try to close any way");
                }
                _dataStream.Flush(DataStreamFlushMode.DiscardAll);
                // Remove all remaining buffers
                foreach (var buffer in _dataStream.AnnouncedBuffers())
                {
                    _dataStream.RevokeBuffer(buffer);
                }
                _dataStream.Dispose();
                _dataStream = null;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to close all streams");
            }
        }
        // This runs even if closing the stream failed, so the node is unlocked for later
        // configuration.
        _nodeMapService.SetValue("TLParamsLocked", 0);
                
        _rgbImage?.Dispose();
        _lineScanImage?.Dispose();

        // Frees the pin taken in PreCaptureFrames; the prefilled or written data is dropped with
        // the buffer.
        _pinnedDataBuffer.Free();
        _resultFrameDataBuffer = null;
    }
    
    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated calls dispose the device and holder only once, while
        // base.Dispose still runs on each call.
        if (!_isDisposed)
        {
            _isDisposed = true;
            if (disposing)
            {
                // dispose managed state (managed objects)
                _device?.Dispose();

                var deviceManager = _deviceManagerHolder?.DeviceManager;
                if (deviceManager != null)
                {
                    // Callbacks are removed before the holder is disposed, so the manager no
                    // longer calls into this instance.
                    deviceManager.DeviceDisconnectedEvent -= OnDeviceDisconnected;
                    deviceManager.DeviceFoundEvent -= OnDeviceFound;
                    deviceManager.DeviceLostEvent -= OnDeviceLost;
                    deviceManager.DeviceListChangedEvent -= OnDeviceListChanged;
                    deviceManager.DeviceReconnectedEvent -= OnDeviceReconnected;
                }

                _deviceManagerHolder?.Dispose();
                Logger.Debug("Camera disposed");
            }
        }
        
        base.Dispose(disposing);
    }
}
