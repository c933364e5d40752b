/*
 * Remote command that shuts the runtime down after an optional countdown. The result is returned
 * at once, while the countdown and shutdown run on a background task.
 */
using System.Threading;
using System.Threading.Tasks;
using Jallavia.Hardware.Device;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class Exit : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            _ = Task.Run(() =>
             {
                 Logger.Info("Exit broadcast started");
                 var progress = arguments.ProgressManager;
                 progress?.SetMaximumAndReset(3);
                 if (progress != null) progress.InfoText = "Exiting...";

                 // Each second of SecondsDelay sleeps once and advances progress by one step; for
                 // example, a delay of 2 disposes after about 2.05 s.
                 int delay = arguments.GetValueInt("SecondsDelay");
                 for (int i = 0; i < delay; ++i)
                 {
                     Thread.Sleep(1000);
                     progress?.IncStep();
                 }

                 Thread.Sleep(50);
                 Logger.Info("Exit broadcast finished, exiting...");
                 // The runtime is disposed on the background task, after the command result has
                 // already been returned.
                 runtime.Dispose();
             });
            return new CommandResult();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
