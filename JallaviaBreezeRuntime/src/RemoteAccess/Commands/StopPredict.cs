/*
 * Remote command that stops prediction on the given runtime, passing the command's progress
 * manager and true, and returns an empty result.
 */
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Hardware.Device;
using System.Text.Json;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands {
    class StopPredict : Command {

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime) {
            runtime.StopPredict(arguments.ProgressManager, true);
            return new CommandResult();
        }
    }
}
