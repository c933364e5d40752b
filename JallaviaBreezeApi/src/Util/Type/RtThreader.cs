namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Splits the index range 0..count into one contiguous range per thread and runs them in
/// parallel, returning when all are done.
/// </summary>
public class RtThreader
{
    public static int MaxThreads => Environment.ProcessorCount;

    private readonly Action<bool, int, int> _work;
    private readonly int _threads;

    /// <summary>
    /// The work gets (first, start, end): first is true only for the range that starts at 0, so
    /// one thread can log. A thread count below 1 means MaxThreads.
    /// </summary>
    public RtThreader(Action<bool, int, int> work, int threads = -1)
    {
        _work = work;
        _threads = threads > 0 ? threads : MaxThreads;
    }

    public void Execute(int count)
    {
        var ranges = Math.Min(_threads, count);
        if (ranges <= 0)
        {
            return;
        }

        Parallel.For(0, ranges, new ParallelOptions { MaxDegreeOfParallelism = ranges },
            i => _work(i == 0, (int)((long)count * i / ranges), (int)((long)count * (i + 1) / ranges)));
    }
}
