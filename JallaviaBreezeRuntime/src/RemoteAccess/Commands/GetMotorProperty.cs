/*
 * Remote command that reads a named public property of an initialized motor by reflection. It
 * returns the property's text, or an empty string when the value is null.
 */
using System;
using System.Reflection;
using Jallavia.Breeze.Runtime.Devices.Motors;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.ZalneTia;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetMotorProperty : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var motorId = arguments.GetValueOrThrowException("MotorId");
            var motor = runtime.GetInitializedMotor(motorId);
            var property = arguments.GetValueOrThrowException<string>("Property");

            // For the ZalneTia table motor, a lookup on its runtime type is tried first. If that
            // finds nothing, the general lookup below runs and throws if the property is still
            // missing.
            if (motor is ZalneTiaCoreScannerTableMotor hyMotor)
            {
                var hyProp = hyMotor.GetType().GetProperty(property);
                if (hyProp != null)
                {
                    var val = hyProp.GetValue(hyMotor);
                    return new CommandResult(val?.ToString() ?? "", true);
                }
            }

            var type = motor.GetType();
            var propertyInfo = type.GetProperty(property) ?? throw new ArgumentException($"Property '{property}' not found on motor of type '{type.Name}'.");
            var value = propertyInfo.GetValue(motor);
            return new CommandResult(value?.ToString() ?? "", true);
        }
    }
}
