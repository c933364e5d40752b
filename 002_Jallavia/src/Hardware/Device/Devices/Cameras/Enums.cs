namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Sets how band and pixel samples are laid out in the data.
/// </summary>
public enum Interleave
{
    Bil = 1,
    Bip = 2,
    Bsq = 3,
    BsqCol = 4
}

public enum ByteOrder
{
    LittleEndian,
    BigEndian,
}
