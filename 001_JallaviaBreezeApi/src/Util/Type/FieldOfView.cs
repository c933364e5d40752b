namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Width that one camera line covers.
/// </summary>
public record FieldOfView(float Value);
