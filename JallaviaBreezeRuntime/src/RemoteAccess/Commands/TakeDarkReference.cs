/*
 * Remote command that reads its options from the JSON line and takes a dark reference, reporting
 * progress only if the Progress flag is set. It returns the quality fields joined by semicolons,
 * or an empty result when there is no reference or quality.
 */
using System.Text.Json;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands {

    internal class TakeDarkReference : CommandDelayedResult {

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime) {

            var takeCommand = JsonSerializer.Deserialize<TakeDarkReferenceCommand>(arguments.JsonLine);
            var darkReference = runtime.TakeDarkReference(takeCommand, takeCommand.Progress ? arguments.ProgressManager : null);
            return  darkReference?.Quality != null ?
                new CommandResult(string.Join(";", darkReference.Quality.CreateResultFields())) :
                new CommandResult();
        }
    }
}
