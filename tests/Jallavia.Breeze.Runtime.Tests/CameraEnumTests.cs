using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.Tests;

public class CameraEnumTests
{
    [Fact]
    public void AliasedValuesKeepTheirOwnNamesOnTheWire()
    {
        // Camera properties and measurement headers send these names; the aliases other drivers use
        // must not replace them.
        Assert.Equal("Short;Float;Double", $"{DataSize.Short};{DataSize.UINT32};{DataSize.Double}");
        Assert.Equal("Bil;Bip;Bsq", $"{Interleave.Line};{Interleave.Pixel};{Interleave.BSQ}");
        Assert.Equal("LittleEndian;BigEndian", $"{ByteOrder.Host};{ByteOrder.BIG_ENDIAN}");
        Assert.Equal("Normal;DarkReference;WhiteReference", $"{StateType.Raw};{StateType.Dark};{StateType.White}");
        Assert.Equal(DataSize.Short, Enum.Parse<DataSize>("SIZE_2"));
    }
}
