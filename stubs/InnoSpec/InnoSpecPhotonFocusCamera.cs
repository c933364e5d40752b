// Stands in for the INNO-SPEC RedEye (PhotonFocus-based) camera driver, which is not part of this
// code base: the PhotonFocus SDK and its cameras are not on these machines. It lists no camera and
// refuses to initialize.
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Stubs;

namespace Jallavia.Hardware.InnoSpec;

public class InnoSpecPhotonFocusCamera(IRuntime runtime) : AbsentCamera(runtime, Camera.InnoSpecPFCamera)
{
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments) => [];
}
