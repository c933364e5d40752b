namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// A point between pixels, e.g. the center of an object.
    /// </summary>
    public readonly record struct RtPixelFloat(float X, float Y);
}
