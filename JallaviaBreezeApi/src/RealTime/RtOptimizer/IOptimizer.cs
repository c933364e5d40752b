namespace Jallavia.Breeze.Api.RealTime.RtOptimizer
{
    /// <summary>
    /// A function that can be told which bands the optimized workflow keeps.
    /// </summary>
    public interface IOptimizer
    {
        void Optimize(int[] optimizedIncIdxArray);
    }
}
