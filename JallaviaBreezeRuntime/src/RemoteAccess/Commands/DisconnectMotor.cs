/*
 * Remote command that disconnects a motor named by the required MotorId argument.
 */
using System;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class DisconnectMotor : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var motorId = arguments.GetValueOrThrowException("MotorId");

            // A false return means no initialized motor matched the id, and this is reported as a
            // coded error result rather than an exception.
            if (!runtime.DisconnectMotor(motorId))
                return new CommandResult(new CodedMessage(CodedMessage.GeneralCommandError, "Could not find initialized motor with the specified Guid"));

            return new CommandResult();
        }
    }
}
