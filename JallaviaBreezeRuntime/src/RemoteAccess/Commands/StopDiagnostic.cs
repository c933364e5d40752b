/*
 * Remote command that calls the static Runtime.StopDiagnostic, ignoring its arguments and the
 * passed runtime, and returns an empty result.
 */
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;
using System.Text.Json;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands {
    public class StopDiagnostic : Command {

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime) {

            Runtime.StopDiagnostic();
            return new CommandResult();
        }
    }
}
