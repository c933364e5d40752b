namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Motor speed in millimeters per second.
/// </summary>
public record Speed(float Value)
{
    public Speed LimitByMaxSpeed(float maxSpeed) => new(Math.Min(Value, maxSpeed));

    public override string ToString() => $"{Value} mm/s";
}
