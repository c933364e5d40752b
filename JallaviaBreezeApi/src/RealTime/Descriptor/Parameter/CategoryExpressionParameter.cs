using System.Xml;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynom;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Unit = Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.SpatialDescriptor.Unit;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// Classifies a sample by expressions, each an "expression" element whose "class" attribute names
    /// the class it yields; the first whose relation holds gives the class. Variables are the spatial
    /// units (upper-cased names), the enabled child descriptors and, with a model node, the share in
    /// percent of each of its classes among the object's pixels (weighted by z when weights are
    /// given). Any other variable is free and is set from outside (GetVariables).
    /// </summary>
    public class CategoryExpressionParameter : ExpressionParameter<CategoryExpression, float>
    {
        private readonly List<RtPolyNode> _variables = [];
        private CategoryFactor _factor = null!;
        private DescriptorTreeNode? _modelNode;
        private float[]? _weights;
        private CatClass[] _classes = [];
        private float[] _shares = [];
        private List<DescriptorTreeNode> _children = [];

        /// <summary>
        /// The transformation and id parameters are the descriptor's; the model node and its factor
        /// reach this parameter through Configure.
        /// </summary>
        public CategoryExpressionParameter(TransformationParameter transformationParameter, IdParameter? idParameter)
            : base("expression", "")
        {
        }

        protected internal override CategoryExpression CreateList(XmlNode node) => new(node);

        public override XmlElement Save(XmlElement functionElement)
        {
            var element = functionElement.AddElement("param");
            element.SetAttribute("name", Name);
            foreach (var expression in ExpressionLists)
            {
                element.AddElement("expression", expression.GetExpression).SetAttribute("class", expression.ClassName);
            }
            return element;
        }

        /// <summary>
        /// The classes named by the expressions that the factor does not have, numbered after the
        /// factor's classes.
        /// </summary>
        public CategoryFactor GetExtraClasses(CategoryFactor factor)
        {
            var extra = new CategoryFactor(factor.Name);
            extra.Classes.Clear();
            var next = factor.MaxSize();
            foreach (var name in ExpressionLists.Select(e => e.ClassName).Distinct().Where(n => factor.GetClass(n) == null))
            {
                extra.Classes.Add(new CatClass(name, next++) { Added = true });
            }
            return extra;
        }

        /// <summary>
        /// Must run before PrepareVariables: the model node decides whether class shares are variables.
        /// </summary>
        public void Configure(CategoryFactor factor, DescriptorTreeNode? modelNode, float[]? weights)
        {
            _factor = factor;
            _modelNode = modelNode;
            _weights = weights;
            _classes = modelNode == null ? [] : factor.AllClasses().ToArray();
            _shares = new float[_classes.Length];
            var extra = GetExtraClasses(factor);
            foreach (var expression in ExpressionLists)
            {
                expression.ClassIndex = factor.GetClass(expression.ClassName)?.ValueIdx ?? extra.GetClassIndex(expression.ClassName);
            }
        }

        public override List<int> PrepareVariables(int cameraId, FunctionTreeNode node, BandNames bandNames)
        {
            _children = node.ChildList.OfType<DescriptorTreeNode>().Where(d => d.Enabled).ToList();
            foreach (var expression in ExpressionLists)
            {
                expression.Ids = Unit.Values.Select(u => new RtPolyNode(u.Name.ToUpper()))
                    .Concat(_children.Select(d => new RtPolyNode(StringHelper.VariableName(d.AliasOrNodeString))))
                    .Concat(_classes.Select(c => new RtPolyNode(StringHelper.VariableName(c.Name))))
                    .ToArray();
            }
            var bands = base.PrepareVariables(cameraId, node, bandNames);
            _variables.Clear();
            foreach (var expression in ExpressionLists)
            {
                _variables.AddRange(expression.Parser.IdList.Where(n => n.Included && !expression.Ids.Contains(n)
                    && expression.BandList.All(b => b.Node != n)));
            }
            return bands;
        }

        /// <summary>
        /// Without a matching expression the class stays the model node's value, or is the factor's
        /// no-class index when there is no model node.
        /// </summary>
        public float GetCatClassIndex(Sample sample, RtModelFrame[]? modelFrames)
        {
            if (modelFrames != null)
            {
                SetShares(sample.SpatialObject, modelFrames);
            }
            var profile = ExpressionLists.Any(e => e.BandList.Count > 0) ? sample.SamplePath.GetAverageProfile() : null;
            foreach (var expression in ExpressionLists)
            {
                if (expression.Evaluate(sample, profile, _children, _shares))
                {
                    return expression.ClassIndex;
                }
            }
            return _modelNode != null ? sample.DescriptorHolder[_modelNode.Id] : _factor.GetNoClassIndex();
        }

        private void SetShares(ISpatialObject spatialObject, RtModelFrame[] modelFrames)
        {
            var sums = new float[_factor.MaxSize()];
            var total = 0f;
            spatialObject.ForEveryPixelWithZ((x, y, z) =>
            {
                if (y >= modelFrames.Length || modelFrames[y] == null)
                {
                    return;
                }
                var weight = _weights == null ? 1 : _weights[Math.Min(z - 1, _weights.Length - 1)];
                sums[(int)modelFrames[y][0, x]] += weight;
                total += weight;
            });
            for (var i = 0; i < _classes.Length; i++)
            {
                _shares[i] = total > 0 ? 100 * sums[_classes[i].ValueIdx] / total : 0;
            }
        }

        /// <summary>
        /// The free variables of all expressions, in expression order.
        /// </summary>
        public List<RtPolyNode> GetVariables() => _variables;

        /// <summary>
        /// The spatial units the expressions use.
        /// </summary>
        public List<Unit> GetUnits() => Unit.Values
            .Where((_, i) => ExpressionLists.Any(e => i < e.Ids.Length && e.Ids[i].Included)).ToList();
    }

    /// <summary>
    /// One expression of a CategoryExpressionParameter and the class it yields.
    /// </summary>
    public class CategoryExpression : Expression<float>
    {
        public CategoryExpression(XmlNode node) : base(node)
        {
            ClassName = node.GetAttribute("class", "")!;
        }

        public string ClassName { get; }

        public int ClassIndex { get; set; }

        /// <summary>
        /// Units first, then child descriptors, then class shares, as Evaluate fills them.
        /// </summary>
        public RtPolyNode[] Ids { get; set; } = [];

        protected internal override RtPolyNode[] IdArray() => Ids;

        public override bool Inside(float value, int p) => value != 0;

        public bool Evaluate(Sample sample, float[]? profile, List<DescriptorTreeNode> children, float[] shares)
        {
            var units = Unit.Values;
            for (var i = 0; i < units.Count; i++)
            {
                Ids[i].Num = units[i].GetValue(sample.SpatialObject);
            }
            for (var i = 0; i < children.Count; i++)
            {
                Ids[units.Count + i].Num = sample.DescriptorHolder[children[i].Id];
            }
            for (var i = 0; i < shares.Length; i++)
            {
                Ids[units.Count + children.Count + i].Num = shares[i];
            }
            if (profile != null)
            {
                foreach (var band in BandList)
                {
                    band.Node.Num = profile[band.Band];
                }
            }
            return Parser.EvaluateRelation();
        }

        public override Expression<float> Clone(FunctionParameter parameter)
        {
            var clone = (CategoryExpression)base.Clone(parameter);
            clone.Ids = [];
            return clone;
        }
    }
}
