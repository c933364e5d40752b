/*
 * Runs a training job from JSON parameters and returns its evaluation results as JSON. While the
 * job runs, a timer advances the progress bar at a fixed rate derived from the requested time. The
 * timer callback and Execute share currentProgress, which Execute resets before starting the
 * timer.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.ML.Train;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands {
    internal class Train : CommandDelayedResult {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private int currentProgress;

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime) {
            var trainCommand = JsonSerializer.Deserialize<TrainCommand>(arguments.JsonLine);
            Logger.Info($"Starting with parameters - Type: {trainCommand.Type}, Method: {trainCommand.Method}, Time: {trainCommand.Time}, ");

            // Ten steps per unit of Time, matching the timer's ten ticks per second after a 1 s
            // delay: with Time 30, max is 300, and the 300th tick comes about 30.9 s after the
            // start.
            var maxValue = trainCommand.Time * 10;
            arguments.ProgressManager.SetMaximumAndReset(maxValue);

            currentProgress = 0;
            Timer timer = new(_ => UpdateProgress(arguments.ProgressManager, maxValue), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(0.1));
            var stopwatch = Stopwatch.StartNew();
            List<TrainHandler.EvaluationResult> results;
            try {
                results = new TrainHandler(trainCommand).Perform(arguments.ProgressManager, BreezeRuntimeUtil.GetVersionStr());
            }
            finally {
                timer.Dispose();
                var elapsedTime = new MilliSeconds(stopwatch.ElapsedMilliseconds);
                Logger.Info("Done (" + elapsedTime.Compact() + ")");
            }

            // The caller receives a null result list as an error saying there are too few samples
            // to train on.
            if(results == null)
                throw new CodedException(CodedMessage.NotEnoughSamplesForTraining);

            var returnResults = new ReturnResults {
                Results = results
            };

            // Lets NaN and infinite values in the results be written as named literals instead of
            // making serialization throw.
            var jsonOptions = new JsonSerializerOptions {
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
            };
            return new CommandResult(JsonSerializer.Serialize(returnResults, jsonOptions));
        }

        /// <summary>
        /// Timer callback: one step per tick until the count passes max; after that, each tick sets
        /// the progress to indeterminate instead.
        /// </summary>
        private void UpdateProgress(IBreezeProgress breezeProgress, int max) {
            currentProgress++;
            if (currentProgress > max) {
                breezeProgress.SetIndeterminate(true);
                return;
            }

            breezeProgress.IncStep(1);
        }

        private class ReturnResults {
            public List<TrainHandler.EvaluationResult> Results { get; set; }
        }
    }
}
