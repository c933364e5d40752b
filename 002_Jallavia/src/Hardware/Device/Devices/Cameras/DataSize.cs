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
    Double = 8,
    UINT8 = Byte,
    UINT16 = Short,
    UINT32 = Float,
    UINT64 = Double,
    U16 = Short,
    Int16 = Short,
    UInt16 = Short,
    uint16 = Short,
    _16Bit = Short,
    Bit16 = Short,
    BYTES_2 = Short,
    SIZE_2 = Short,
    Bytes4 = Float,
    Bits32 = Float,
    Float32Bit = Float
}
