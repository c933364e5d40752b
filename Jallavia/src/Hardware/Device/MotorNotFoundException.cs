namespace Jallavia.Hardware.Device;

/// <summary>
/// Thrown when a motor's hardware is not found. A sample mover skips such a motor, and a command
/// failing with it is reported without being logged as an error.
/// </summary>
public class MotorNotFoundException(string message) : Exception(message);
