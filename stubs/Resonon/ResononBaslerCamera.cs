// Stands in for the Resonon Basler-based camera driver, which is not part of this code base: the
// Basler Pylon SDK and its cameras are not on these machines. It lists no camera and refuses to
// initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Resonon;

public class ResononBaslerCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.ResononBaslerCamera)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
