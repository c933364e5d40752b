namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Index of a pixel along a line.
/// </summary>
public readonly record struct PixelIndex(int Index)
{
    public static implicit operator PixelIndex(int index) => new(index);
}
