namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Number of frames a camera may lag behind before its buffer is cleared.
/// </summary>
public record MaxLag(int Value);
