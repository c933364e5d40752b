using System.Collections;
using System.Xml;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Analyses
{
    /// <summary>
    /// The analyses of a workflow, read from its "analyses" element (null gives an empty list).
    /// </summary>
    public class AnalyseList : IEnumerable
    {
        public AnalyseList(XmlNode? node)
        {
            if (node == null) return;
            foreach (var analyseNode in node.GetNodeList("analyse"))
            {
                List.Add(new Analyse(analyseNode));
            }
        }

        public List<Analyse> List { get; } = [];

        public Analyse? ById(string uid) => List.FirstOrDefault(a => a.Uid == uid);

        public Analyse ByIdOrThrowIfNotExist(string uid) =>
            ById(uid) ?? throw new CodedException(CodedMessage.ParameterError, "Cannot find analyse with id " + uid);

        /// <summary>
        /// The category of every classifying analysis, as "category" elements.
        /// </summary>
        public void SaveCategories(XmlNode parent)
        {
            List.ForEach(a => a.CategoryFactor?.Save(parent, "category"));
        }

        public void Save(XmlNode parent)
        {
            var element = parent.AddElement("analyses");
            List.ForEach(a => a.Save(element));
        }

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }
}
