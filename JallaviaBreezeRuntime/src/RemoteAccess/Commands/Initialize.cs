/*
 * Remote command that reinitializes the runtime with the given arguments and returns an empty
 * result.
 */
using Jallavia.Hardware.Device;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class Initialize : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            runtime.ReInitialize(arguments);
            return new CommandResult();
        }
    }
}
