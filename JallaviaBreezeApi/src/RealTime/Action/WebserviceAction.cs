/*
 * Turns each sample's descriptor values into a JSON object and posts it to the configured URL
 * without waiting for the reply. Init fixes the list of descriptor nodes once, taken from the
 * first segmentation port above the node or from the root. Perform reads each of those nodes from
 * the sample and serialises them as name to value. The post runs on one static HttpClient, and a
 * continuation logs a warning when the request throws or the response status is not a success.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using NLog;

namespace Jallavia.Breeze.Api.RealTime.Action;

/// <summary>
/// Posts each sample's descriptor values to "url" as a JSON object of descriptor name to value;
/// the post does not hold up the prediction, and a failed post is logged.
/// </summary>
public class WebserviceAction : AbstractActionFunction
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Shared by every instance and every Perform call.
    /// </summary>
    private static readonly HttpClient Client = new();

    private readonly TextParameter _urlParameter;
    /// <summary>
    /// Empty until Init, so a Perform before Init posts an empty object.
    /// </summary>
    private List<DescriptorTreeNode> _descriptorNodes = [];

    public WebserviceAction(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_urlParameter = new TextParameter("url", ""));
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _descriptorNodes = SegmentationNode.GetFirstSegmentationPortOrRoot(node).GetDescriptorNodes(true, false);
    }

    public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var values = new Dictionary<string, float>();
        foreach (var descriptorNode in _descriptorNodes)
        {
            // Values are keyed by alias or node string, so when two nodes share a name only the
            // later value is posted.
            values[descriptorNode.AliasOrNodeString] = sample.DescriptorHolder[descriptorNode.Id];
        }
        var content = new StringContent(JsonSerializer.Serialize(values), Encoding.UTF8, "application/json");
        // The task is not awaited, so Perform returns at once, and posts can overlap and finish
        // out of order.
        Client.PostAsync(_urlParameter.ValueStr, content).ContinueWith(task =>
        {
            if (task.IsFaulted)
            {
                Logger.Warn(task.Exception?.GetBaseException(), "Posting to {0} failed", _urlParameter.ValueStr);
            }
            else if (!task.Result.IsSuccessStatusCode)
            {
                Logger.Warn("Posting to {0} failed: {1}", _urlParameter.ValueStr, task.Result.StatusCode);
            }
        });
    }

    public class WebserviceActionInfo : AbstractActionInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new WebserviceAction(this);
        public override string Name => "WebserviceAction";
    }
}
