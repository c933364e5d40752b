/*
 * Runs the motor initialization command by passing the arguments to the runtime and wrapping
 * whatever it returns as a cacheable result.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class InitializeMotor : CommandDelayedResult
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime) =>
        new(runtime.InitializeMotor(arguments), cacheable: true);
}
