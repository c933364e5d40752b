using System.Xml;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Factors.Property
{
    /// <summary>
    /// A quantified output with the range it is shown in.
    /// </summary>
    public class PropertyFactor : Factor
    {
        public PropertyFactor(string uid, string name, float min = 0, float max = 1) : base(uid, name)
        {
            Min = min;
            Max = max;
        }

        public PropertyFactor(XmlNode node) : base(node)
        {
            Min = (float)node.GetDoubleAttribute("min", 0);
            Max = (float)node.GetDoubleAttribute("max", 1);
        }

        public float Min { get; set; }
        public float Max { get; set; }

        public override XmlElement Save(XmlNode parent, string elementName)
        {
            var element = base.Save(parent, elementName);
            element.SetAttribute("min", Min);
            element.SetAttribute("max", Max);
            return element;
        }
    }

    public class PropertyFactorList : List<PropertyFactor>
    {
        public PropertyFactor? GetByOrigUid(string origUid) => Find(p => p.OrigUidOrUid == origUid);

        public PropertyFactor? GetByNameRemoveSpace(string name) =>
            Find(p => p.Name.Replace(" ", "") == name.Replace(" ", ""));

        /// <summary>
        /// One band name per property, "analyseUid_propertyUid", the form the model frames carry.
        /// </summary>
        public List<string> GetVariableNames(Analyse analyse) => this.Select(p => analyse.Uid + "_" + p.Uid).ToList();

        public PropertyFactor? GetByName(string name) => Find(p => p.Name == name);

        /// <summary>
        /// The band names of the properties named by a model's variables, in the variables' order.
        /// </summary>
        public List<string> GetVariableNames(Analyse analyse, IList<string> variables) =>
            variables.Select(v => analyse.Uid + "_" + (GetByName(v) ?? throw new KeyNotFoundException("No property " + v)).Uid).ToList();
    }
}
