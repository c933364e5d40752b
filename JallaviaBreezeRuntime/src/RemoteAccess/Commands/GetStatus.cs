/*
 * Remote command that hands the status query entirely to the runtime, passing its arguments
 * through unchanged.
 */
using Jallavia.Hardware.Device;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetStatus : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            return runtime.GetStatus(arguments);
        }
    }
}
