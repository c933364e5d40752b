/*
 * Remote command that lists the workspace workflows, optionally including test ones. Each becomes
 * a WorkflowSetup built through the workflow handler, and the list is returned as a JSON array.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Workflows;
using NLog;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Runtime.Workflows;
using Jallavia.Hardware.Device;
using Jallavia.Breeze.Runtime.Util.Prediction;
using Newtonsoft.Json;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetWorkflows : Command
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            bool includeTestWorkflows = arguments.GetValue("IncludeTestWorkflows", false);
            var workflows = runtime.Workspace.GetWorkflows(includeTestWorkflows);
            var setups = new List<WorkflowSetup>();
            foreach (var workflow in workflows)
            {
                try
                {
                    // Each setup is built with a dark reference type and a null second value. A
                    // workflow that fails is logged with its XML file and skipped, so one bad
                    // workflow does not fail the whole list.
                    setups.Add(WorkflowHandler.CreateWorkflowSetupForTest(workflow, new WorkflowInfo(RtFramePredictor.ReferenceTypeEnum.Dark, null)));
                }
                catch (Exception e)
                {
                    string txt = "Error parsing workflow " + workflow.XmlFile;
                    Logger.Error(e, txt);
                }
            }
            // Newtonsoft serializes the list without indentation, and the second result argument
            // is false.
            return new CommandResult(JsonConvert.SerializeObject(setups, Formatting.None), false);
        }
    }
}
