// Stands in for the Unispectral camera driver, which is not part of this code base: the Unispectral
// SDK and its cameras are not on these machines. It lists no camera and refuses to initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Unispectral;

public class UnispectralCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.UnispectralCameraName)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
