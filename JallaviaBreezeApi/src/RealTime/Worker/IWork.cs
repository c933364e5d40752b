namespace Jallavia.Breeze.Api.RealTime.Worker
{
    /// <summary>
    /// Work split into blocks; Perform is called once per block by one of the worker threads.
    /// </summary>
    public interface IWork
    {
        void Perform(int thread, int block);
    }
}
