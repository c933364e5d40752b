/*
 * Defines the base of all factors: an id that never changes, a name that can, and an optional id
 * of the factor it was copied from. The XML constructor and Save mirror each other through the
 * "id", "name" and "origid" attributes.
 */
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Factors
{
    /// <summary>
    /// A named output of an analysis; OrigUid keeps the id of the factor this one was copied from.
    /// </summary>
    public abstract partial class Factor
    {
        protected Factor(string uid, string name)
        {
            Uid = uid;
            Name = name;
        }

        /// <summary>
        /// A node without an id is rejected with an XmlException before any field is set.
        /// </summary>
        protected Factor(XmlNode node) : this(node.GetAttribute("id") ?? throw new XmlException("Factor without id"), node.GetName())
        {
            OrigUid = node.GetAttribute("origid");
        }

        public string Uid { get; }
        public string Name { get; set; }
        public string? OrigUid { get; set; }
        /// <summary>
        /// Lookups by origin, such as GetByOrigUid, use this value, so a copy and its source match
        /// on one id.
        /// </summary>
        public string OrigUidOrUid => OrigUid ?? Uid;

        public virtual XmlElement Save(XmlNode parent, string elementName)
        {
            var element = parent.AddElement(elementName);
            element.SetAttribute("id", Uid);
            element.SetAttribute("name", Name);
            // A factor that was never copied saves no origid attribute.
            if (OrigUid != null) element.SetAttribute("origid", OrigUid);
            return element;
        }

        public override string ToString() => Name ?? Uid;
    }
}
