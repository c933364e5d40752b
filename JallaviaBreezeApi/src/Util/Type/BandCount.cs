namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Number of spectral bands (the rows of a frame).
/// </summary>
public record BandCount(int Value)
{
    public BandNames IndexBands => BandNames.FromIndex(Value);

    public RgbBands RgbBands() => Type.RgbBands.FromDefault(this);

    public static explicit operator int(BandCount bandCount) => bandCount.Value;
}
