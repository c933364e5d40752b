namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Number of pixels along one line (the columns of a frame).
/// </summary>
public record LineWidth(int Value)
{
    public static explicit operator int(LineWidth lineWidth) => lineWidth.Value;
}
