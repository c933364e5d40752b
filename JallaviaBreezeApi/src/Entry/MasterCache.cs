/*
 * Provides one shared, lazily created cache whose lists come from an interface implementation
 * supplied at run time through SetMasterCacheInterface. Instance builds the object on first read.
 * ClearInstance drops it, so the next read builds a fresh one with no interface set.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.Entry
{
    public class MasterCache
    {
        public interface IMasterCacheInterface
        {
            RtWorkflowList StudyList { get; }
            AnalyseList AnalyseList { get; }
        }

        private static MasterCache _instance;

        private IMasterCacheInterface _masterCacheInterface;

        public static MasterCache Instance => _instance ?? (_instance = new MasterCache());

        /// <summary>
        /// Reads the interface directly, so this throws NullReferenceException until
        /// SetMasterCacheInterface has been called. AnalyseList below instead falls back to an
        /// AnalyseList built from null.
        /// </summary>
        public RtWorkflowList StudyList => _masterCacheInterface.StudyList;

        public AnalyseList AnalyseList
        {
            get
            {
                if (_masterCacheInterface != null)
                {
                    return _masterCacheInterface.AnalyseList;
                }
                return new AnalyseList(null);
            }
        }

        public static void ClearInstance()
        {
            _instance = null;
        }

        public void SetMasterCacheInterface(IMasterCacheInterface masterCacheInterface)
        {
            _masterCacheInterface = masterCacheInterface;
        }
    }
}
