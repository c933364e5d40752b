/*
 * Base for named function trees that belong to a FunctionTreeList. Each tree computes descriptors
 * for a sample, evaluates that sample to a double, and writes itself to XML as a "graph" element.
 * Subclasses supply the type string, the descriptor calculation over a result map, and the
 * evaluation. Root returns null here and throws when set, and cloning is not supported.
 */
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Tree.FunctionTree
{
    [Serializable]
    public abstract class AbstractFunctionTree : ICloneable
    {
        private string _name;
        /// <summary>
        /// Set by FunctionTreeList.AddChild when the tree is added to a list.
        /// </summary>
        private FunctionTreeList _parent;

        protected AbstractFunctionTree()
        {
        }

        protected AbstractFunctionTree(string name) : this()
        {
            _name = name;
        }

        public abstract string Type { get; }

        public virtual string Name
        {
            get => _name;
            set => _name = value;
        }

        public virtual FunctionTreeNode Root { get => null; set => throw new NotSupportedException(); }

        public virtual FunctionTreeList Parent
        {
            get => _parent;
            set => _parent = value;
        }

        public virtual void CalculateDescriptors(Samples.Sample sample, RealTime.RtFramesAndRefs framesAndRefs, Util.Image.ISpatialObject spatialObject)
        {
            // A new map is made for each call, so results from one call are not shared with the
            // next; it maps each function to its float array.
            var resultHashMap = new Dictionary<AbstractBreezeFunction, float[]>();
            CalculateDescriptors(sample, resultHashMap, framesAndRefs, spatialObject);
        }

        public abstract void CalculateDescriptors(Samples.Sample sample, Dictionary<AbstractBreezeFunction, float[]> resultHashMap, RealTime.RtFramesAndRefs framesAndRefs, Util.Image.ISpatialObject spatialObject);

        public abstract double Evaluate(Samples.Sample sample);

        public virtual XmlNode Save(XmlNode node)
        {
            XmlElement element = Util.XmlProperties.XmlParserHelper.AddElement(node, "graph");
            Util.XmlProperties.XmlParserHelper.SetAttribute(element, "type", Type);
            // A null or empty name writes no name attribute, so only the type attribute is always
            // written.
            if (Name?.Length > 0)
            {
                Util.XmlProperties.XmlParserHelper.SetAttribute(element, "name", Name);
            }
            return element;
        }

        public override string ToString()
        {
            return _name ?? base.ToString();
        }

        public object Clone()
        {
            throw new NotSupportedException();
        }
    }
}
