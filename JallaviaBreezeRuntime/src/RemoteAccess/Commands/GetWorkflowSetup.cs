/*
 * Remote command that returns the runtime's current workflow setup as JSON, passing false both to
 * ToJson and to the result.
 */
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetWorkflowSetup : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            return new CommandResult(runtime.GetWorkflowSetup().ToJson(false), false);
        }
    }
}
