using Onnx;

namespace Jallavia.Breeze.Api.ML.Train;

public partial class TrainHandler
{
	/// <summary>
	/// Removes the nodes left without use once the label inputs and pass-through outputs are gone: nodes that read a
	/// removed input (or the output of a node removed for that), and nodes whose outputs no node reads and that are no
	/// kept graph output, until none is left.
	/// </summary>
	private static bool RemoveOrphanNodes(GraphProto graph, string[] removedInputs, string[] removedOutputs)
	{
		var gone = new HashSet<string>(removedInputs);
		var changed = false;
		while (graph.Node.FirstOrDefault(node => node.Input.Any(gone.Contains) || !node.Output.Any(output =>
			       graph.Node.Any(n => n.Input.Contains(output)) ||
			       graph.Output.Any(o => o.Name == output && !removedOutputs.Contains(output)))) is { } orphan)
		{
			gone.UnionWith(orphan.Output);
			graph.Node.Remove(orphan);
			changed = true;
		}

		return changed;
	}
}
