using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime
{
    public partial class RtFramePredictor
    {
        /// <summary>
        /// The bands the predictor reads; without band optimization, every band of the frames.
        /// </summary>
        public BandOptimizer Optimizer => new(BandCount);

        public sealed class BandOptimizer(BandCount bandCount)
        {
            public int[] ActualBandArray { get; } = Enumerable.Range(0, bandCount.Value).ToArray();
        }
    }
}
