using System.Drawing;

namespace Jallavia.Breeze.Api.Util.Image;

/// <summary>
/// The main axis of an object in its bounding box coordinates: where it enters and leaves the
/// object, and its angle in radians.
/// </summary>
public sealed record AxisPercentages(Point StartPoint, Point EndPoint, double Rad);
