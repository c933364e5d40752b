/*
 * Remote command that lists training algorithms for the Type argument (default "null") as a flat
 * semicolon list, with each pair's second item placed before its first.
 */
using System;
using System.Linq;
using Jallavia.Breeze.Api.ML.Train;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetTrainMethods : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            return new CommandResult(string.Join(";", TrainHandler.GetAvailableAlgorithms(arguments.GetValue("Type", "null")).Select(n => n.Item2 + ";" + n.Item1)));
        }
    }
}
