namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Each value is the number of bytes in one sample.
/// </summary>
public enum DataSize
{
    Null = 0,
    Byte = 1,
    Short = 2,
    Float = 4,
    Double = 8
}
