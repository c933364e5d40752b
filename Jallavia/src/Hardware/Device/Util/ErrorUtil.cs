using System;

namespace Jallavia.Hardware.Device.Util
{
    /// <summary>
    /// Wraps a call so that exceptions go to a callback instead of propagating.
    /// </summary>
    public class ErrorUtil
    {
        /// <summary>
        /// Run the <paramref name="method"/>, catch any exceptions and invoke <paramref name="onError"/> (if any errors occur)
        /// invoke <paramref name="onFinally"/> as finally if provided
        /// </summary>
        public static void Run(Action method, Action<Exception> onError, Action onFinally = null)
        {
            try
            {
                method.Invoke();
            }
            catch (Exception e)
            {
                // onError must be non-null; a null callback throws inside the catch and replaces
                // the original exception.
                onError.Invoke(e);
            }
            finally
            {
                onFinally?.Invoke();
            }
        }
    }
}
