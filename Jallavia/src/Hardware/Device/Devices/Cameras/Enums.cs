namespace Jallavia.Hardware.Device.Devices.Cameras;

/// <summary>
/// Sets how band and pixel samples are laid out in the data.
/// </summary>
public enum Interleave
{
    Bil = 1,
    Bip = 2,
    Bsq = 3,
    BsqCol = 4,
    App = 5,
    BAND = Bil,
    BIL = Bil,
    BIP = Bip,
    BSQ = Bsq,
    Line = Bil,
    Pixel = Bip,
    InterleavedByLine = Bil,
    InterleavedByPixel = Bip,
    Sequential = Bsq,
    band_sequential = Bsq
}

public enum ByteOrder
{
    LittleEndian,
    BigEndian,
    LITTLE_ENDIAN = LittleEndian,
    BIG_ENDIAN = BigEndian,
    // ShortFrame and DeeTeeCamera use Network for the cameras' own order, low byte first
    Network = LittleEndian,
    Host = LittleEndian,
}
