/*
 * Creates, configures, tracks and tears down cameras keyed by integer id, and starts a TCP data
 * stream server when constructed. InitializeCamera takes the device name either from the arguments
 * or from the per-id entry of a MultiCameraSettings object. The settings path runs the argument
 * path first and then applies the stored values on top. Initializing an id first disconnects any
 * camera already held under it. Camera id 1 also controls MultiCameraSetting, which is parsed from
 * CameraMode when id 1 initializes and reset to NONE when id 1 disconnects. Dispose disconnects
 * every camera and then disposes the server.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;


namespace Jallavia.Breeze.Runtime.Devices.Cameras;

public class CameraLoader : DeviceLoader, IDisposable
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly IRuntime _runtime;

    private readonly List<Type> _devices;

    public DataStreamTcpServer Server { get; }

    /// <summary>
    /// Cameras by camera id; an id only has an entry after a successful InitializeCamera or
    /// SetCameraForUnitTest.
    /// </summary>
    private readonly Dictionary<int, OwnedDisposable<Camera>> _cameras = new();

    public MultiCamera.MultiCameraSetting MultiCameraSetting { get; set; } = new(MultiCamera.MultiCameraMode.NONE, 0);

    public CameraLoader(IRuntime runtime, int streamPort, IEnumerable<Type> cameraTypes)
    {
        _runtime = runtime;

        _devices = cameraTypes.ToList();

        // The server is started here, so it runs for the loader's whole lifetime until Dispose.
        this.Server = new DataStreamTcpServer(streamPort, true);
        this.Server.Start();
    }

    public ICamera InitializeCamera(CommandArgs arguments, MultiCameraSettings setting = null)
    {
        string deviceName = arguments.GetValueOrNull("DeviceName");
        if (string.IsNullOrEmpty(deviceName))
        {
            // DeviceName from the arguments takes priority; settings are consulted only when it is
            // missing or empty.
            if (setting is null)
            {
                throw new CodedException($"No device name specified. Specify device name using argument 'DeviceName=<DeviceName>'\n{ListAvailableDevices(_devices)}");
            }

            // CameraId selects which entry of setting.Settings to use; a null entry or a null
            // SelectedCamera ends in the same "no device name" error.
            int id = arguments.GetValueInt("CameraId");
            if (setting.Settings[id] == null)
            {
                throw new CodedException($"No device name specified. Specify device name using argument 'DeviceName=<DeviceName>'\n{ListAvailableDevices(_devices)}");
            }

            MultiCameraSettings.CameraSetting cameraSetting = setting.Settings[id].SelectedCamera;
            if (cameraSetting != null)
            {
                LogInitializing(cameraSetting.DeviceName, cameraSetting.Type, useBreezeProperties: true);
                return InitializeCameraWithDeviceNameFromSettings(cameraSetting);
            }

            throw new CodedException($"No device name specified. Specify device name using argument 'DeviceName=<DeviceName>'\n{ListAvailableDevices(_devices)}");
        }

        LogInitializing(deviceName, arguments.GetValueOrNull("CameraType"), false);
        return InitializeCameraWithSpecifiedDeviceName(deviceName, arguments);
    }

    private static void LogInitializing(string deviceName, string cameraType, bool useBreezeProperties)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder($"Initializing camera: {deviceName}");
        if (cameraType != null)
        {
            sb.Append($" ({cameraType})");
        }
        if (useBreezeProperties)
        {
            sb.Append($", using camera settings from BreezeProperties.xml");
        }
        Logger.Info(sb.ToString());
    }

    private Camera InitializeCameraWithDeviceNameFromSettings(MultiCameraSettings.CameraSetting setting)
    {
        // Settings arguments go through the same path as command arguments; the nullable values
        // then override only when present, while CameraPushesFrames, FlipPixels and Offset are
        // always overwritten.
        Camera camera = InitializeCameraWithSpecifiedDeviceName(setting.DeviceName, new CommandArgs(setting.Arguments));
        if (setting.FrameRate != null)
        {
            camera.FrameRate = setting.FrameRate!.Value;
        }
        if (setting.IntegrationTime != null)
        {
            camera.IntegrationTime = setting.IntegrationTime!.Value;
        }
        if (setting.FieldOfView != null)
        {
            camera.FieldOfView = setting.FieldOfView.Value;
        }
        if (setting.MaxLag != null)
        {
            camera.MaxLag = setting.MaxLag!.Value;
        }
        if (!String.IsNullOrEmpty(setting.RgbBands))
        {
            camera.RgbBands = setting.RgbBands;
        }
        if (!String.IsNullOrEmpty(setting.WavelengthFile))
        {
            camera.WavelengthFile = setting.WavelengthFile;
        }
        camera.CameraPushesFrames = setting.DataCallback;
        camera.FlipPixels = setting.FlipPixels;
        camera.Offset = setting.Offset;

        return camera;
    }

    private Camera InitializeCameraWithSpecifiedDeviceName(string deviceName, CommandArgs arguments)
    {
        // A null arguments object maps to camera id 0.
        int cameraId = arguments?.GetValueInt("CameraId") ?? 0;

        // Disconnecting first means re-initializing an id replaces its camera; for id 1 this also
        // resets MultiCameraSetting before it is parsed again below.
        DisconnectCamera(cameraId);

        // The name must match a type's simple Name exactly, apart from the special sample-mover
        // name; otherwise the error lists the available devices.
        Type cameraType = (GetCameraType(_devices, deviceName) ?? throw new CodedException($"Could not find the specified camera {deviceName}.\n{ListAvailableDevices(_devices)}"))!;

        using var cameraFactory = this.CreateCamera(cameraType) ?? throw new CodedException(CodedMessage.CameraErrorCode, $"Could not find any camera with the name {deviceName}\n{ListAvailableDevices(_devices)}");
        {
            var camera = cameraFactory.Borrow();

            // Defaults are applied before Initialize, so an absent FieldOfView gives 100 and an
            // absent Offset gives 0.
            camera.RgbBands                 = arguments.GetValue("RgbBands", "");
            camera.FieldOfView              = arguments.GetValue<int>("FieldOfView", 100);
            camera.WavelengthFile           = arguments.GetValue("WavelengthFile", "");
            camera.FlipPixels               = arguments.GetValueBool("FlipPixels", false);
            camera.Offset                   = arguments.GetValueInt("Offset", 0);

            // Only a TimeoutException is wrapped as a camera CodedException; other exceptions
            // propagate unchanged.
            try
            {
                camera.Initialize(arguments);
                camera.CameraId = cameraId;
                camera.ReferenceTargetFile = arguments.GetValueOrNull("ReferenceTargetFile");

                camera.StartPublishingProperties();
            }
            catch (TimeoutException exception)
            {
                throw new CodedException(CodedMessage.CameraErrorCode, exception.Message);
            }

            // If Initialize throws, this line is never reached, nothing is stored under the id,
            // and the using statement disposes cameraFactory.
            _cameras[cameraId] = new OwnedDisposable<Camera>(cameraFactory.HandOver());

            // Initialize MultiCamera setting
            if (cameraId == 1)
            {
                MultiCameraSetting = MultiCamera.MultiCameraSetting.Parse(arguments.GetValue("CameraMode"), 0);
            }

            return camera;
        }
    }

    /// <summary>
    /// The camera is built by Activator with _runtime as its single constructor argument, so every
    /// loadable camera type needs a constructor accepting it.
    /// </summary>
    private OwnedDisposable<Camera> CreateCamera(Type cameraType)
    {
        return new OwnedDisposable<Camera>(() => (Camera)Activator.CreateInstance(cameraType,  _runtime));
    }

    private static Type GetCameraType(IEnumerable<Type> cameraTypes, string name)
    {
        // Special case for this sample mover
        if (name.Equals("CameraIndexSampleMover"))
        {
            return typeof(CameraIndexSampleMover);
        }
        return cameraTypes.FirstOrDefault(camera => camera.Name == name);
    }

    /// <summary>
    /// Counts through GetCameras, so null dictionary values are excluded.
    /// </summary>
    public int NumberOfCameras => this.GetCameras().Count;

    /// <summary>
    /// Requires both more than one camera and a mode that IsMulti accepts.
    /// </summary>
    public bool HasMultiCameras(MultiCamera.MultiCameraMode mode) => NumberOfCameras > 1 && MultiCamera.IsMulti(mode);

    /// <summary>
    /// A null id means camera 0; an id with no entry yields null instead of throwing.
    /// </summary>
    public ICamera GetCamera(int? id)                         => _cameras.GetValueOrDefault(id ?? 0)?.Borrow();
    public ICamera GetCamera(CommandArgs args)                => GetCamera(args?.GetValueInt("CameraId", 0) ?? 0);
    public ICamera GetCameraOrThrowException(int? id = null)
    {
        var camera = GetCamera(id);
        if (camera == null)
        {
            // The message says "default" when no id was passed, which stands for camera 0.
            throw new CodedException($"Camera {(id.HasValue ? id.ToString() : "default")} is not initialized");
        }
        return camera;
    }
    
    /// <summary>
    /// Sorted by each camera's CameraId property rather than by dictionary key.
    /// </summary>
    public List<ICamera> GetCameras() => this._cameras.Values
            .Where(camera => camera != null)
            .Select(cam => cam.Borrow())
            .Cast<ICamera>()
            .OrderBy(camera => camera.CameraId)
            .ToList();

    /// <summary>
    /// Stores the given camera directly under the id without calling Initialize or applying any
    /// arguments.
    /// </summary>
    public ICamera SetCameraForUnitTest(IMovedDisposable<Camera> camera, int id = 0)
    {
        this._cameras[id] = new OwnedDisposable<Camera>(camera);
        return this._cameras[id].Borrow();
    }

    public bool IsConnected(int id) => GetCamera(id) != null;

    /// <summary>
    /// Does nothing for an unknown id, except that id 1 still resets MultiCameraSetting.
    /// </summary>
    public void DisconnectCamera(int id)
    {
        ICamera camera = GetCamera(id);
        if (camera != null)
        {
            Logger.Info($"Disconnecting Camera (id {camera.CameraId}): {camera.GetName} ({camera.FormattedCameraType})");
            this._cameras[id].Dispose();
            this._cameras.Remove(id);
        }

        if (id == 1)
        {
            MultiCameraSetting = new MultiCamera.MultiCameraSetting(MultiCamera.MultiCameraMode.NONE, 0);
        }
    }

    /// <summary>
    /// Disposes objects used by the camera loader and the cameras.
    /// Should be called when ending/closing the application.
    /// </summary>
    public void Dispose()
    {
        // The keys are copied first because DisconnectCamera removes entries, and changing a
        // Dictionary while enumerating it throws.
        foreach (int id in _cameras.Keys.ToList())
        {
            DisconnectCamera(id);
        }

        // The server is disposed only after all cameras have been disconnected.
        Server.Dispose();
    }
}
