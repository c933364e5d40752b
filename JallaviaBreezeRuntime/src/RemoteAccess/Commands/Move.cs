/*
 * Moves an initialized motor. It requires the motor ID, looks the motor up and asserts the
 * license, then passes the parsed destination, drive mode, direction, speed and a timeout to the
 * motor.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.Devices.Motors;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

public class Move : CommandDelayedResult
{
    public override CommandResult Execute(CommandArgs args, Runtime runtime)
    {
        string motorId = args.GetValueOrThrowException("MotorId");
        // The lookup happens before the license check and throws for an unknown motor, so that is
        // reported before the license.
        MotorDriver? motor = runtime.GetInitializedMotor(motorId);
        runtime.AssertLicense();

        // A null lookup result becomes a coded error that names the requested motor ID.
        if (motor == null)
        {
            throw new CodedException($"Could not find loaded motor with ID {motorId}");
        }

        var parsedArguments = new ParsedMotorArguments(args);
        // The timeout is read in whole seconds, with 30 used when the argument is absent.
        int seconds = args.GetValueInt("Timeout", 30);
        motor.Move(
            parsedArguments.Destination,
            parsedArguments.DriveMode,
            parsedArguments.Direction,
            parsedArguments.Speed,
            new Time.Seconds(seconds));

        return new CommandResult(cacheable: true);
    }
}
