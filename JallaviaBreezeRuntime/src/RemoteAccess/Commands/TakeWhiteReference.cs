/*
 * Remote command that reads its options from the JSON line and takes a white reference, reporting
 * progress only if the Progress flag is set. It returns the quality fields joined by semicolons,
 * or an empty result when there is no reference or quality.
 */
using System.Text.Json;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands {

    internal class TakeWhiteReference : CommandDelayedResult {

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime) {

            var takeCommand = JsonSerializer.Deserialize<TakeWhiteReferenceCommand>(arguments.JsonLine);
            var whiteReference = runtime.TakeWhiteReference(takeCommand, takeCommand.Progress ? arguments.ProgressManager : null);
            return whiteReference?.Quality != null ?
                new CommandResult(string.Join(";", whiteReference.Quality.CreateResultFields())) :
                new CommandResult();
        }
    }
}
