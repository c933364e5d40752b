using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// A length of motor travel in millimeters.
/// </summary>
public record LengthMillimeter(float Value)
{
    /// <summary>
    /// The length grown by the motor's scan margin, a fraction of the length: 200 mm with 0.1
    /// gives 220 mm.
    /// </summary>
    public LengthMillimeter WithScanMarginal(float scanMargin) => new(Value * (1 + scanMargin));

    public Time TimeToTravel(Speed speed) => new Time.Seconds(Value / speed.Value);
}
