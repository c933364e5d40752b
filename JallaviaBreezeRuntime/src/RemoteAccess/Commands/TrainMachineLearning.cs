/*
 * Remote command that deserializes network parameters from the JSON line, logs the hidden layers,
 * class count and epoch count, and returns a fixed result text without using the runtime.
 */
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;
using System.Text.Json;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands {

    internal class TrainMachineLearning : CommandDelayedResult {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime) {
            var trainMachineLearningCommand = JsonSerializer.Deserialize<TrainMachineLearningCommand>(arguments.JsonLine);
            Logger.Info($"Starting with parameters - HiddenLayers: {trainMachineLearningCommand.HiddenLayers}, NumberOfClasses: {trainMachineLearningCommand.NumberOfClasses}, NumberOfEpochs: {trainMachineLearningCommand.NumberOfEpochs}, ");

            return new CommandResult("Results:100");
        }
    }
}
