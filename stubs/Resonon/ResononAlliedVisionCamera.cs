// Stands in for the Resonon Allied Vision-based camera driver, which is not part of this code base:
// the Allied Vision SDK and its cameras are not on these machines. It lists no camera and refuses
// to initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Resonon;

public class ResononAlliedVisionCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.ResononAlliedVisionCamera)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
