/*
 * Stops the motor named by the required MotorId by calling Stop(true) on the initialized motor,
 * and returns an empty result.
 */
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class Stop : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        string motorId = arguments.GetValueOrThrowException("MotorId");
        var motor = runtime.GetInitializedMotor(motorId);
        motor.Stop(true);
        return new CommandResult();
    }
}
