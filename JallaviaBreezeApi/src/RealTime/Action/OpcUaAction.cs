/*
 * Defines an action function that registers four text parameters (host, path, username and
 * password), each defaulting to an empty string. Init runs the base initialization and then looks
 * for the first descriptor node under the node's segmentation port or root whose analysis is a
 * classification. The nested info type creates the action from itself.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using System.Linq;

namespace Jallavia.Breeze.Api.RealTime.Action
{
	public class OpcUaAction : AbstractActionFunction
	{

		///<summary>Input parameter for host(server) address</summary>
		private readonly TextParameter ipParameter;

		///<summary>Input parameter for path to node</summary>
		private readonly TextParameter pathParameter;

		private readonly TextParameter passwordParameter;
		private readonly TextParameter usernameParameter;

		///<summary>Constructor</summary>
		public OpcUaAction(AbstractBreezeFunctionInfo info) : base(info)
		{
			// AddParameter receives each parameter at the same moment the readonly field is
			// assigned, so the field and the registered parameter are one object.
			AddParameter(ipParameter = new TextParameter("host", ""));
			AddParameter(pathParameter = new TextParameter("path", ""));
			AddParameter(usernameParameter = new TextParameter("username", ""));
			AddParameter(passwordParameter = new TextParameter("password", ""));
		}

		public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
		{
			base.Init(workflow, workflowInfo, node, holder);
			//Check that classification model is used
			DescriptorTreeNode inputNode = node.GetFirstSegmentationPortOrRoot()
				.GetDescriptorNodes(true, false)
				.FirstOrDefault(n => n.Analyse != null && n.Analyse.Method.IsClassification);
		}

		public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, Util.Image.ISpatialObject spatialObject)
		{
		}

		/// <summary>
		/// Factory and name provider for this action. CreateFunction passes the info object itself
		/// into the new action's constructor.
		/// </summary>
		public class OpcUaActionInfo : AbstractActionInfo
		{
			public override AbstractBreezeFunction CreateFunction()
			{
				return new OpcUaAction(this);
			}

			public override string Name => "OpcUaAction";
		}
	}
}
