/*
 * Caches workflows parsed from the top-level XML files of two folders. The main list comes from
 * the runtime path. The test list comes from a relative "Workflows" folder, which resolves against
 * the current directory. Reload refreshes only the main list, so test workflows stay as loaded at
 * construction. Lookups and deletes match on EntryData.Uid, and a delete also removes the XML file
 * from disk.
 */
using System.IO;
using NLog;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;

namespace Jallavia.Breeze.Runtime.Workspace;

public class WorkflowCache
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly string _runtimePath;

    private List<RtWorkflow> TestWorkflows { get; } = [];

    private List<RtWorkflow> Workflows { get; } = [];

    public WorkflowCache(string runtimePath)
    {
        _runtimePath = runtimePath;
        AddWorkflowsFromPath(Workflows, _runtimePath);
        AddWorkflowsFromPath(TestWorkflows, "Workflows");
    }

    public List<RtWorkflow> GetWorkflows(bool includeTestWorkflows, bool reload = true)
    {
        if (reload)
        {
            Reload();
        }

        // Without test workflows the internal list itself is returned, so callers share it, and a
        // later Reload clears and refills it.
        if (!includeTestWorkflows)
        {
            return Workflows;
        }

        // Builds a new list with main workflows first, then test workflows.
        List<RtWorkflow> list = [..Workflows, ..TestWorkflows];
        return list;
    }

    public void Reload()
    {
        Workflows.Clear();
        AddWorkflowsFromPath(Workflows, _runtimePath);
    }

    public RtWorkflow GetWorkflow(string workflowId)
    {
        // Passes reload false so the lookup does not rescan disk. If an id appears in both lists,
        // the main list's entry wins.
        foreach (RtWorkflow workflow in GetWorkflows(true, false))
        {
            if (workflow.EntryData.Uid.Equals(workflowId))
            {
                return workflow;
            }
        }

        throw new CodedException("Cannot find workflow with id " + workflowId);
    }

    private static void AddWorkflowsFromPath(List<RtWorkflow> list, string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        // Files that fail to parse are logged and skipped, so one bad file does not stop the rest
        // from loading.
        foreach (string file in Directory.GetFiles(path, "*.xml", SearchOption.TopDirectoryOnly))
        {
            try
            {
                list.Add(new RtWorkflow(file));
            }
            catch (Exception e)
            {
                Logger.Error(e, "Cannot parse workflow file " + file + ", reason: " + e.Message);
            }
        }
    }

    public void DeleteWorkflow(string workflowId)
    {
        DeleteWorkflow(Workflows, workflowId);
        DeleteWorkflow(TestWorkflows, workflowId);
    }

    private static void DeleteWorkflow(List<RtWorkflow> list, String workflowId)
    {
        // ToList takes a snapshot, because removing from the list while enumerating it directly
        // would throw.
        foreach (RtWorkflow workflow in list.Where(w => w.EntryData.Uid.Equals(workflowId)).ToList())
        {
            File.Delete(workflow.XmlFile);
            list.Remove(workflow);
        }
    }
}
