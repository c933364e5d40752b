// Stands in for the Qtechnology camera driver, which is not part of this code base: the Qtechnology
// data server and its cameras are not on these machines. It lists no camera and refuses to
// initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.Qtechnology;

public class QtechnologyCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.QtechCameraName)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
