namespace Jallavia.Hardware.Device.Devices.Motors;

public static class MotorDirectionExtension
{
    /// <summary>
    /// The opposite direction on the same axis; NotSet stays NotSet, and Clockwise has no opposite.
    /// </summary>
    public static MotorDirection Inverse(this MotorDirection direction)
    {
        return direction switch
        {
            MotorDirection.NotSet => MotorDirection.NotSet,
            MotorDirection.Forward => MotorDirection.Reverse,
            MotorDirection.Reverse => MotorDirection.Forward,
            MotorDirection.Up => MotorDirection.Down,
            MotorDirection.Down => MotorDirection.Up,
            MotorDirection.Left => MotorDirection.Right,
            MotorDirection.Right => MotorDirection.Left,
            _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, "The direction has no inverse")
        };
    }
}
