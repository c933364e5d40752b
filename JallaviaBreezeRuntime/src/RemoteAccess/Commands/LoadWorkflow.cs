/*
 * Loads a workflow from the command's JSON line. The line is deserialized into a load request, the
 * runtime loads it with progress reporting and sends a workflow-loaded event, and the loaded
 * workflow is returned as JSON.
 */
using System.Text.Json;
using static Jallavia.Breeze.Api.Entry.Workflows.WorkflowInfo;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

public class LoadWorkflow : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var loadWorkflowCommand = JsonSerializer.Deserialize<LoadWorkflowCommandWithSource>(arguments.JsonLine);
        // Only the first item of the returned tuple is used.
        var workflow = runtime.LoadWorkflow(loadWorkflowCommand, arguments.ProgressManager).Item1;
        runtime.SendEvent(new RuntimeEvent(CodedMessage.WorkflowLoaded));
        return new CommandResult(workflow.ToJson(), cacheable: false);
    }
}
