/*
 * Waits on a wait handle up to a timeout and throws WaitTimeoutException instead of returning
 * false when it is not signalled in time.
 */
using System;
using System.Threading;

namespace Jallavia.Hardware.Device.Util;

public static class WaitHandleExtension
{
    public static void WaitOrThrow(this WaitHandle @event, TimeSpan timeout, string timeoutMessage = "")
    {
        if(!@event.WaitOne(timeout))
        {
            // The message has the timeout appended in TimeSpan's default format.
            throw new WaitTimeoutException($"{timeoutMessage} (Timeout {timeout})");
        }
    }
}

public class WaitTimeoutException : Exception
{
    public WaitTimeoutException(string message) : base(message)
    {
    }
}
