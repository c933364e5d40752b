/*
 * Describes a camera to the code that drives it: its identity and type names, the image size and
 * data layout (interleave, data size, byte order), acquisition settings such as frame rate and
 * integration time, and calls that tie capture to a motor, handle the shutter, waits and ignored
 * frames, and stop a running capture.
 */
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// The camera as the runtime uses it: one initialized camera, or several joined as one.
/// <see cref="Camera"/> implements it.
/// </summary>
public interface ICamera
{
    int CameraId { get; }
    string GetName { get; }
    string GetCameraType { get; }
    string FormattedCameraType { get; }
    string DeviceName { get; }
    string SerialNo { get; }

    int ImageWidth { get; }
    int ImageHeight { get; }
    float FrameRate { get; }
    float IntegrationTime { get; }
    float FieldOfView { get; }
    float Offset { get; }
    int BaseLineOffset { get; }
    float MaxSignal { get; }
    float Temperature { get; }
    string Wavelengths { get; }
    string RgbBands { get; }
    string ReMatrix { get; }
    Interleave Interleave { get; }
    DataSize DataSize { get; }
    ByteOrder ByteOrder { get; }
    CameraCaptureType Type { get; }
    bool Stable { get; }
    bool HasReference { get; }
    bool HasIGenSettings { get; }
    int ShutterWaitMs { get; }
    int? DataIgnoreValue { get; }
    int? WhiteReferenceFrameCountOverride { get; }
    string? MeasurementName { get; set; }
    /// <summary>
    /// CameraReader.StopReadFrames sets this to true on the camera being read to end its capture,
    /// because CameraReader starts that capture through the Camera class and not through this
    /// interface.
    /// </summary>
    bool ShouldStopCapture { get; set; }

    void SetMotorType(string type);
    void SetMotorForScan(MotorDriver? motor);
    void SynchronizeWithMotor(MotorDriver motor, float startPosition);
    void WaitForCameraToReachStartPosition(MotorDriver motor, float startPosition);
    Time TimeOut(long frames, bool ignoreFrames = false);
    Camera.DataTypeSettings GetDataTypeSettings(string propName);
    void OnWhiteReferenceTaken();
    /// <summary>
    /// A capture started with ignoreFrames discards frames until StopIgnoringFrames is called, so
    /// CameraReader's reference actions that ignore frames depend on this pair being called in that
    /// order.
    /// </summary>
    void WaitUntilIgnoredFrames();
    void StopIgnoringFrames();
    void DisableWaits();
    void EnableWaits();
    bool IsCapturing();
    void StopCapture(CancellationToken? token = null);
    void OpenShutter();
    void CloseShutter();
    void ClearBuffers();
    void PreCaptureWarmup(IBreezeProgress progress);
    bool IsXrayCamera();
}
