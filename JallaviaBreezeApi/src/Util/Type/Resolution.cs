namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Size of one pixel: the field of view spread over the line width.
/// </summary>
public record Resolution(float Value)
{
    public Resolution(FieldOfView fieldOfView, LineWidth lineWidth) : this(fieldOfView.Value / lineWidth.Value)
    {
    }
}
