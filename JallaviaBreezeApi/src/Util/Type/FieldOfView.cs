using Jallavia.Breeze.Api.Entry.Measurements;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Width that one camera line covers.
/// </summary>
public record FieldOfView(float Value)
{
    /// <summary>
    /// The field of view the measurement's metadata records, null when it has none.
    /// </summary>
    public static FieldOfView? FromMeasurementMetaValue(Measurement measurement) =>
        measurement.MetaDataProperties.GetNumberNullIfMissing("FieldOfView") is { } value ? new FieldOfView((float)value) : null;
}
