// Stands in for the Basler Pylon camera driver, which is not part of this code base: the Pylon SDK
// and its cameras are not on these machines. It lists no camera and refuses to initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Basler;

public class BaslerCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.BaslerCameraName)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
