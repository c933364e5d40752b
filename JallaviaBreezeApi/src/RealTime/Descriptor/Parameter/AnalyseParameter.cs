/*
 * Holds an analyse as its Uid text and resolves it through the shared MasterCache analyse list.
 * While the value is still the constructor's placeholder "id", it can fill in the first cached
 * analyse whose method type is allowed.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class AnalyseParameter : TextParameter
    {
        private readonly IList<Analyse.ModelType>? _modelTypes = null;

        public AnalyseParameter(string name, IList<Analyse.ModelType>? modelTypes = null) : base(
            name, "id")
        {
            _modelTypes = modelTypes;
        }

        public override object ValueObj => Analyse;

        /// <summary>
        /// Looked up in the cache on each read, so a new ValueStr takes effect at once.
        /// </summary>
        public Analyse? Analyse => MasterCache.Instance.AnalyseList.ByIdOrThrowIfNotExist(ValueStr);

        public void SetDefaultValueIfNeeded()
        {
            // Only the untouched placeholder triggers a default; any other text, even one naming
            // no cached analyse, is kept.
            if (!ValueStr.Equals("id"))
            {
                return;
            }
            // The allowed types may be null from the constructor; any type is then accepted.
            var analyses= GetCompatibleAnalyseList(_modelTypes);
            // With no compatible analyse the placeholder stays, and Analyse will then look up the
            // text "id".
            if (analyses.Count > 0)
            {
                SetValue(analyses[0]);
            }
        }


        public override bool SetValue(object value)
        {
            ValueStr = ((Analyse)value).Uid;
            return (true);
        }

        private static IList<object> GetCompatibleAnalyseList(IList<Analyse.ModelType> types)
        {
            List<object> analyses = [];
            foreach(var analyse in MasterCache.Instance.AnalyseList.Cast<Analyse>())
            {
                // Matching is on analyse.Method.Type, and the order follows the cache's
                // enumeration, so the default is the first match in that order.
                if (types == null || types.Contains(analyse.Method.Type))
                {
                    analyses.Add(analyse);
                }
            }

            return (analyses);
        }
    }
}
