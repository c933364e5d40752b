// Shared bases of the stand-ins for the cameras and motors that the runtime registers (CameraTypes,
// MotorLoader) but whose drivers are not part of this code base: the devices and their vendor SDKs
// are not on these machines. A stand-in lists no device and refuses to initialize, and every
// member that would read or drive the device refuses the same way.
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Stubs;

public abstract class AbsentCamera(IRuntime? runtime, string name) : Camera(runtime)
{
    private CodedException NotPresent() => new(CodedMessage.CameraErrorCode, $"{name} is not present on this machine");

    public override string GetName => name;
    public override void Initialize(CommandArgs arguments) => throw NotPresent();
    public override float IntegrationTime { get => throw NotPresent(); set => throw NotPresent(); }
    public override float FrameRate { get => throw NotPresent(); set => throw NotPresent(); }
    public override int ImageWidth => throw NotPresent();
    public override int ImageHeight => throw NotPresent();
    public override string Wavelengths => throw NotPresent();
    public override float MaxSignal => throw NotPresent();
    public override float Temperature => throw NotPresent();
    public override DataSize DataSize => throw NotPresent();
    public override Interleave Interleave => throw NotPresent();
    public override string GetCameraType => throw NotPresent();
    public override bool Shutter => throw NotPresent();
    public override void OpenShutter() => throw NotPresent();
    public override void CloseShutter() => throw NotPresent();
    public override void PreCaptureFrames() => throw NotPresent();
    public override void CaptureFrame() => throw NotPresent();
    public override void PostCaptureFrames() => throw NotPresent();
}

public abstract class AbsentMotor : MotorDriver
{
    private CodedException NotPresent() => new($"{GetName()} is not present on this machine");

    public override void Initialize(CommandArgs arguments) => throw NotPresent();
    public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout) => throw NotPresent();

    // Nothing is opened, so there is nothing to release.
    public override void Dispose()
    {
    }
}
