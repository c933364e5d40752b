using System;
using System.Threading.Tasks;

namespace Jallavia.Breeze.Api.ErrorHandling
{
    public class ExceptionHandlingTask
    {
        /// <summary>
        /// Fire-and-forget: a faulted task goes to the central handler, and the base exception is
        /// unwrapped from the AggregateException.
        /// </summary>
        public static void Run(Action action)
        {
            var task = new Task(action);
            task.ContinueWith(t => new UncaughtExceptionCentral().HandleUnhandledException(t.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
        }
        
        /// <summary>
        /// The continuation runs only on fault; the returned task is the action itself, not the
        /// continuation.
        /// </summary>
        public static Task Run(Action<Exception> errorHandler, Action action)
        {
            var task = new Task(action);
            task.ContinueWith(t => errorHandler(t.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
            return task;
        }
    }
}
