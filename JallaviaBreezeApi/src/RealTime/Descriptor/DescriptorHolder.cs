using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    /// <summary>
    /// The descriptor values of one sample or measurement, keyed by descriptor node id; stored in
    /// XML as "descriptor" elements with "id" and "value" attributes.
    /// </summary>
    public class DescriptorHolder
    {
        public Dictionary<string, float> HashMap = new();

        public bool Empty => HashMap.Count == 0;

        /// <summary>
        /// A descriptor that has no value yet reads as NaN.
        /// </summary>
        public float this[string id]
        {
            get => HashMap.TryGetValue(id, out var value) ? value : float.NaN;
            set => HashMap[id] = value;
        }

        public void Clear()
        {
            HashMap.Clear();
        }

        public void ParseResults(XmlNode node)
        {
            foreach (var descriptorNode in node.GetNodeList("descriptor"))
            {
                var id = descriptorNode.GetAttribute("id");
                if (id != null)
                {
                    HashMap[id] = (float)descriptorNode.GetDoubleAttribute("value", float.NaN);
                }
            }
        }

        public void WriteResults(XmlElement element)
        {
            foreach (var entry in HashMap)
            {
                var descriptorNode = element.AddElement("descriptor");
                descriptorNode.SetAttribute("id", entry.Key);
                descriptorNode.SetAttribute("value", entry.Value);
            }
        }
    }
}
