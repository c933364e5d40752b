// Stands in for the Sony camera driver, which is not part of this code base: the Sony camera SDK
// and its cameras are not on these machines. It lists no camera and refuses to initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Sony;

public class SonyCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.SonyCamera)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
