namespace Jallavia.Breeze.Api.RealTime.Worker
{
    /// <summary>
    /// Threads that run every block of a work and return when all are done.
    /// </summary>
    public interface IWorkers : IDisposable
    {
        int Threads { get; }

        void Apply(IWork work, int blocks);
    }
}
