/*
 * Wraps thread sleeping, monitor waiting and joining, and polls a condition until it holds, a
 * timeout passes or a cancellation token is set. The overloads of AwaitOrThrow and AwaitAndReturn
 * lead to one polling loop, which checks the condition once right away and then again on each pass
 * at the given interval.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Jallavia.Hardware.Device.Util;

public class ThreadUtil
{
    public static void Sleep(int millis)
    {
        Thread.Sleep(millis);
    }

    public static void Sleep(Time time)
    {
        Sleep((int)time.Ms);
    }

    /// <summary>
    /// As with Monitor.Wait, the caller must already hold the lock on obj.
    /// </summary>
    public static void Wait(object obj)
    {
        Monitor.Wait(obj);
    }

    public static void Wait(object obj, long timeout)
    {
        Monitor.Wait(obj, TimeSpan.FromMilliseconds(timeout));
    }

    public static void Join(Thread thread)
    {
        thread.Join();
    }
    
    /// <summary>
    /// Polls every 10 ms and throws TimeoutException with the given message if the condition never
    /// holds within the timeout.
    /// </summary>
    public static void AwaitOrThrow(Func<bool> callback, Time timeout, string timeoutMessage)
    {
        AwaitOrThrow(callback, new Time.MilliSeconds(10), timeout, timeoutMessage);
    }
    
    public static void AwaitOrThrow(Func<bool> callback, Time sleepInterval, Time timeout, string timeoutMessage, CancellationToken? token = null)
    {
        if (!AwaitAndReturn(callback, sleepInterval, timeout, token ?? CancellationToken.None))
        {
            throw new TimeoutException(timeoutMessage);
        }
    }
    
    public static bool AwaitAndReturn(Func<bool> callback, Time sleepInterval, Time timeout)
    {
        return AwaitAndReturn(callback, sleepInterval, timeout, CancellationToken.None);
    }

    /// <summary>
    /// Returns true at once if the condition already holds, before any stopwatch or waiting.
    /// </summary>
    public static bool AwaitAndReturn(Func<bool> callback, Time sleepInterval, Time timeout, CancellationToken token)
    {
        if(callback())
        {
            return true;
        }

        var stopwatch = Stopwatch.StartNew();
        // Converts the interval to a rate for RateKeeper, e.g. 10 ms becomes 100 per second.
        var rateKeeper = new RateKeeper(sleepInterval.ToFps(), true);
        while (stopwatch.ElapsedMilliseconds < timeout.Ms)
        {
            rateKeeper.WaitIfNeeded();

            // Cancellation is checked after each wait and before the condition, and is reported as
            // false, the same result as a timeout.
            if (token.IsCancellationRequested)
            {
                // Early cancelation through token
                return false;
            }

            if (callback())
            {
                return true;
            }
        }

        return false;
    }
}
