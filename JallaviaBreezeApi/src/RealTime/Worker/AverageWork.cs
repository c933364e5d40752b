/*
 * Work item whose Perform does nothing for any thread or block.
 */
namespace Jallavia.Breeze.Api.RealTime.Worker
{
    public class AverageWork : IWork
    {
        public void Perform(int thread, int block)
        {
        }
    }
}
