using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Has no Apply here; only its name and an empty cleanup are shown.
    /// </summary>
    public class SnvRtModule : IRtModule
    {
        public void CleanUp()
        {
        }

        public override string ToString()
        {
            return "SNV";
        }

    }
}
