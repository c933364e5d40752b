/*
 * Element widths in bytes; aliases share a width, so UINT32 equals Float (4) and UINT64 equals
 * Double (8).
 */
namespace Jallavia.Hardware.Device.Devices.Cameras;

public enum DataSize
{
    Null = 0,
    Byte = 1,
    UINT8 = Byte,
    Short = 2,
    UINT16 = Short,
    U16 = Short,
    Int16 = Short,
    UInt16 = Short,
    uint16 = Short,
    _16Bit = Short,
    Bit16 = Short,
    BYTES_2 = Short,
    SIZE_2 = Short,
    Float = 4,
    UINT32 = Float,
    Bytes4 = Float,
    Bits32 = Float,
    Float32Bit = Float,
    Double = 8,
    UINT64 = Double
}
