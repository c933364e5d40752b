/*
 * Runs a command's synchronous Execute on the thread pool and returns at once, handing the outcome
 * to a callback instead of a return value. If Execute throws, the exception is wrapped in a
 * RuntimeEvent and sent through the same callback as a failed CommandResult.
 */
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using System;
using System.Threading.Tasks;

namespace Jallavia.Breeze.Runtime.RemoteAccess;

/// <summary>
/// Commands cannot loop for long times, use delayed result
/// </summary>
public abstract class CommandDelayedResult : Command
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public void Execute(CommandArgs arguments, Runtime runtime, Action<CommandResult> sendDelayedResult)
    {
        Task.Run(() =>
        {
            try
            {
                var commandResult = Execute(arguments, runtime);
                sendDelayedResult.Invoke(commandResult);
            }
            catch (Exception e)
            {
                var runtimeEvent = new RuntimeEvent(e);
                // Cancellation and a missing motor are still reported to the caller as error
                // results; they are only kept out of the log.
                if (e is not (OperationCanceledException or MotorNotFoundException))
                {
                    Logger.Trace(e, "Error during command execution");
                    Logger.Error(runtimeEvent);
                }

                sendDelayedResult.Invoke(new CommandResult(runtimeEvent));
            }
            
        });
    }
}
