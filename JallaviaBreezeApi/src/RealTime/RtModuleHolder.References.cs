using Jallavia.Breeze.Api.Util.References;

namespace Jallavia.Breeze.Api.RealTime
{
    public abstract partial class RtModuleHolder
    {
        /// <summary>
        /// A holder that converts with the dark and white references and is told when they change.
        /// </summary>
        public interface IReferencesHolder
        {
            void SetLatestReferences(RtReference references, int blocks, bool calculatePixelMask);
        }
    }
}
