/*
 * Records evaluation results for each tree node. An EvaluateResult pairs a node with an optional
 * double and a description, and the holder maps nodes to results for one EvaluationTree together
 * with a failure value. Putting a result links it back to its holder, so the result can reach the
 * tree and the failure value.
 */
namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    public class EvaluateResult
    {
        private readonly FunctionTreeNode _node;
        /// <summary>
        /// Null means there is no value, and ToString then prints nothing after the equals sign.
        /// </summary>
        private readonly double? _result;

        public EvaluateResult(FunctionTreeNode node, double? result)
        {
            _node = node;
            _result = result;
        }

        public virtual string Description { get; set; }

        public virtual EvaluateResultHolder Holder { get; set; }

        public virtual FunctionTreeNode Node
        {
            get => _node;
        }

        public virtual double? Result
        {
            get => _result;
        }

        public override string ToString()
        {
            if (_node != null)
            {
                var builder = new System.Text.StringBuilder();
                builder.Append(_node);
                builder.Append(" = ");
                builder.Append(_result);
                return builder.ToString();
            }

            // A result without a node prints "NA", whatever its value.
            return "NA";
        }
    }

    /// <summary>
    /// Result holder for FunctionTrees. Holds the results for the evaluate tree,
    /// stored per node of the tree.
    /// </summary>
    public class EvaluateResultHolder
    {
        private readonly Dictionary<FunctionTreeNode, EvaluateResult> _hashMap = new Dictionary<FunctionTreeNode, EvaluateResult>();

        public EvaluateResultHolder(EvaluationTree tree, double failureValue)
        {
            Tree = tree;
            FailureValue = failureValue;
        }

        #region Public methods

        public virtual double FailureValue { get; }

        public virtual EvaluationTree Tree { get; }

        public virtual EvaluateResult Put(FunctionTreeNode key, EvaluateResult value)
        {
            value.Holder = this;
            // Replaces any earlier result stored for the same node and returns the value that was
            // stored.
            return _hashMap[key] = value;
        }

        public virtual EvaluateResult Get(object node)
        {
            // Throws InvalidCastException when the argument is not a node, and
            // KeyNotFoundException when no result is stored for it.
            return _hashMap[(FunctionTreeNode)node];
        }

        #endregion
    }
}
