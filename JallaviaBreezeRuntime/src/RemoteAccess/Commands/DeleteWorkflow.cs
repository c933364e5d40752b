/*
 * Remote command that deletes a workspace workflow by its required WorkflowId argument; a missing
 * argument throws instead of returning a result.
 */
using Jallavia.Hardware.Device;
using NLog;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class DeleteWorkflow : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var workflowId = arguments.GetValueOrThrowException("WorkflowId");
            runtime.Workspace.DeleteWorkflow(workflowId);

            return new CommandResult();
        }
    }
}
