// Stands in for the Teledyne camera driver, which is not part of this code base: the Teledyne SDK
// and its cameras are not on these machines. It lists no camera and refuses to initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Teledyne;

public class TeledyneCamera(IRuntime runtime) : AbsentCamera(runtime, "Teledyne Camera")
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
