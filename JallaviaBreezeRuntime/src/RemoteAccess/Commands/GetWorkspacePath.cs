/*
 * Remote command that returns the runtime's workspace path as its result text.
 */
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    public class GetWorkspacePath : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            return new CommandResult(runtime.WorkspacePath);
        }
    }
}
