namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// One camera type a camera class can open, as listed by GetAvailableDevices and sent back by
/// GetCameraTypes. The value is what InitializeCamera takes as CameraType.
/// </summary>
public record CameraTypeItem(string CameraType);
