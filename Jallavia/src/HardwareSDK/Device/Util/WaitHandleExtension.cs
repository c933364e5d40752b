/*
 * Adds WaitOrThrow to wait handles, which converts a timed-out WaitOne into a
 * WaitTimeoutException. The message combines the caller's text with the timeout value.
 */
using System.Threading;

namespace Jallavia.HardwareSDK.Device.Util
{
    public static class WaitHandleExtension
    {
        public static void WaitOrThrow(this WaitHandle @event, System.TimeSpan timeout, string timeoutMessage = "")
        {
            if (!@event.WaitOne(timeout))
                throw new WaitTimeoutException(timeoutMessage + " (Timeout " + timeout + ")");
        }
    }

    public class WaitTimeoutException : System.Exception
    {
        public WaitTimeoutException(string message) : base(message)
        {
        }
    }
}
