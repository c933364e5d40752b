// Stands in for the INNO-SPEC camera wrapper that InnoSpecCamera (the legacy RedEye driver) forwards every
// hardware call to: the wrapper sits on INNO-SPEC's native camera library, and neither that library nor a
// RedEye camera is on these machines. Init finds no camera and refuses; with no camera open, every other
// camera call refuses too.
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.InnoSpec;

public sealed class Wrapper(InnoSpecCamera camera) : IDisposable
{
    public void Init(string? missingPixelsFile) =>
        throw new CodedException(CodedMessage.CameraErrorCode, $"No {camera.GetName} camera found");

    public double[] WavelengthCoefficients => throw NotOpen();
    public int FrameWidth => throw NotOpen();
    public int FrameHeight => throw NotOpen();
    public bool IsShutterOpen => throw NotOpen();

    public float GetFrameRate() => throw NotOpen();
    public float GetCameraFrameRate() => throw NotOpen();
    public void SetFrameRate(float frameRate) => throw NotOpen();
    public double GetExposureTime() => throw NotOpen();
    public void SetExposureTime(double exposureTime) => throw NotOpen();
    public float GetSensorTemperature() => throw NotOpen();
    public void OpenShutter() => throw NotOpen();
    public void CloseShutter() => throw NotOpen();
    public void PreCaptureFrames() => throw NotOpen();
    public void CaptureFrame(OnFrameCallback? onFrameCallback) => throw NotOpen();
    public void PostCaptureFrames() => throw NotOpen();

    // No camera is ever opened, so there is nothing to release.
    public void Dispose() { }

    private InvalidOperationException NotOpen() => new($"No {camera.GetName} camera is open");
}
