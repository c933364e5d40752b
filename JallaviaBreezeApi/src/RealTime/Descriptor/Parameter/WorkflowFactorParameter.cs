using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Factors;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    /// <summary>
    /// Stores a factor by its Uid and resolves it among the factors of the cached workflow.
    /// </summary>
    public class WorkflowFactorParameter : TextParameter
    {
        public WorkflowFactorParameter(string name) : base(name, "id")
        {
        }

        public override object ValueObj => Factor;

        /// <summary>
        /// Null when the Uid is not a factor of the workflow set on the master cache.
        /// </summary>
        public Factor? Factor => MasterCache.Instance.StudyList.SelectMany(w => w.FactorHolder)
            .FirstOrDefault(f => f.Uid == ValueStr);

        public override bool SetValue(object value)
        {
            ValueStr = ((Factor)value).Uid;
            return (true);
        }
    }
}
