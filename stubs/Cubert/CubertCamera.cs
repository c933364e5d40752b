// Stands in for the Cubert camera driver, which is not part of this code base: the Cubert SDK and
// its cameras are not on these machines. It lists no camera and refuses to initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Cubert;

public class CubertCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.CubertCamera)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
