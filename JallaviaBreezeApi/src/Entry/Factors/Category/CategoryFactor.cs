using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Factors.Category
{
    /// <summary>
    /// A classification output. Each class has a fixed value index; index 0 is the first class
    /// ("no class" unless named otherwise), sub classes carry their own indexes.
    /// </summary>
    public partial class CategoryFactor : Factor
    {
        public CategoryFactor(string name) : base(Util.UniqueUid.UniqueId, name)
        {
            Classes.Add(new CatClass("No class", 0) { Included = false });
        }

        public CategoryFactor(XmlNode node) : base(node)
        {
            foreach (var classNode in node.GetNodeList("class"))
            {
                Classes.Add(CatClass.Parse(classNode));
            }
        }

        public List<CatClass> Classes { get; } = [];

        public int ClassCount => Classes.Count;

        /// <summary>
        /// The classes with their sub classes, depth first.
        /// </summary>
        public IEnumerable<CatClass> AllClasses() => Classes.SelectMany(c => c.AllClasses());

        /// <summary>
        /// The classes without sub classes.
        /// </summary>
        public IEnumerable<CatClass> Leafs() => AllClasses().Where(c => c.SubClasses.Count == 0);

        public int MaxSize() => AllClasses().Select(c => c.ValueIdx).DefaultIfEmpty(-1).Max() + 1;

        public CatClass? GetClass(int valueIdx) => AllClasses().FirstOrDefault(c => c.ValueIdx == valueIdx);

        public CatClass? GetClass(string name) => AllClasses().FirstOrDefault(c => c.Name == name);

        public int GetClassIndex(CatClass catClass) => catClass.ValueIdx;

        /// <summary>
        /// -1 when no class has the name.
        /// </summary>
        public int GetClassIndex(string name) => GetClass(name)?.ValueIdx ?? -1;

        /// <summary>
        /// The index of the first class that is not included in results, -1 if all are.
        /// </summary>
        public int GetNoClassIndex() => AllClasses().FirstOrDefault(c => !c.IsIncluded())?.ValueIdx ?? -1;

        /// <summary>
        /// For a USGS category, every class of a group (its extra info) answers with the index of
        /// the group's first class, the index UsgsDescriptor.GetGroups lists the group under;
        /// another category is returned as it is.
        /// </summary>
        public CategoryFactor ToUsgsGroups()
        {
            if (!RealTime.Descriptor.UsgsDescriptor.IsUsgsCategory(this))
            {
                return this;
            }
            var classes = AllClasses().ToList();
            var grouped = new CategoryFactor(Name);
            grouped.Classes.Clear();
            grouped.Classes.AddRange(classes.Select(c => new CatClass(c.Name, string.IsNullOrEmpty(c.ExtraInfo)
                ? c.ValueIdx : classes.First(g => g.ExtraInfo == c.ExtraInfo).ValueIdx)));
            return grouped;
        }

        public CatClass AddClass(string name)
        {
            var catClass = new CatClass(name, MaxSize()) { Added = true };
            Classes.Add(catClass);
            return catClass;
        }

        /// <summary>
        /// A child classification can only refine classes this one has: each of its classes must
        /// exist here by name.
        /// </summary>
        public void CheckHierarchy(CategoryFactor child)
        {
            foreach (var catClass in child.Classes.Where(c => c.IsIncluded()))
            {
                if (GetClass(catClass.Name) == null)
                {
                    throw new ErrorHandling.CodedException(ErrorHandling.CodedMessage.ParameterError,
                        $"Class {catClass.Name} of {child.Name} is not in {Name}");
                }
            }
        }

        /// <summary>
        /// The ENVI header lines of a classification image: class count, names and lookup colours.
        /// </summary>
        public string ToEnviClassificationFormat(string prefix)
        {
            var classes = new CatClass?[MaxSize()];
            foreach (var c in AllClasses()) classes[c.ValueIdx] = c;
            var names = classes.Select(c => prefix + (c?.Name ?? ""));
            var colors = classes.Select(c => c?.RgbString() ?? "0,0,0");
            var sb = new StringBuilder();
            sb.Append("classes = ").Append(classes.Length).Append('\n');
            sb.Append("class names = {").Append(string.Join(", ", names)).Append("}\n");
            sb.Append("class lookup = {").Append(string.Join(", ", colors)).Append("}\n");
            return sb.ToString();
        }

        public override XmlElement Save(XmlNode parent, string elementName)
        {
            var element = base.Save(parent, elementName);
            Classes.ForEach(c => c.Save(element));
            return element;
        }
    }

    public class CatClass
    {
        public CatClass(string name, int valueIdx)
        {
            Name = name;
            ValueIdx = valueIdx;
        }

        public string Name { get; set; }
        public int ValueIdx { get; }
        public string Color { get; set; } = "#808080";
        public string HexColor => Color;
        public string? ExtraInfo { get; set; }
        public bool Included { get; set; } = true;
        public bool Added { get; set; }
        public List<CatClass> SubClasses { get; } = [];

        /// <summary>
        /// The first class, index 0: the values no other class claims.
        /// </summary>
        public bool NoClass => ValueIdx == 0;

        public bool IsIncluded() => Included;

        public bool IsAdded() => Added;

        public IEnumerable<CatClass> AllClasses() => new[] { this }.Concat(SubClasses.SelectMany(s => s.AllClasses()));

        internal string RgbString()
        {
            var rgb = Convert.ToInt32(Color.TrimStart('#'), 16);
            return $"{(rgb >> 16) & 255},{(rgb >> 8) & 255},{rgb & 255}";
        }

        internal static CatClass Parse(XmlNode node)
        {
            var catClass = new CatClass(node.GetName() ?? "", node.GetIntAttribute("value", -1))
            {
                Color = node.GetAttribute("color", "#808080")!,
                ExtraInfo = node.GetAttribute("extra"),
                Included = bool.Parse(node.GetAttribute("included", "true")!)
            };
            if (catClass.ValueIdx < 0) throw new XmlException("Class " + catClass.Name + " without value");
            foreach (var sub in node.GetNodeList("class"))
            {
                catClass.SubClasses.Add(Parse(sub));
            }
            return catClass;
        }

        internal void Save(XmlNode parent)
        {
            var element = parent.AddElement("class");
            element.SetAttribute("name", Name);
            element.SetAttribute("value", ValueIdx);
            element.SetAttribute("color", Color);
            if (ExtraInfo != null) element.SetAttribute("extra", ExtraInfo);
            if (!Included) element.SetAttribute("included", "false");
            SubClasses.ForEach(s => s.Save(element));
        }
    }
}
