using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Polynom;

namespace Jallavia.Breeze.Api.RealTime.Action
{
	public partial class WhiteReferenceAction
	{
		public partial class PolyDescriptorNode
		{
			/// <summary>
			/// The expression names the descriptor by its alias or node string, as a variable name.
			/// </summary>
			public PolyDescriptorNode(DescriptorTreeNode node) : base(StringHelper.VariableName(node.AliasOrNodeString))
			{
				this.node = node;
			}
		}
	}
}
