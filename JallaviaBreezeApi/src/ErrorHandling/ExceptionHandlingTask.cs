using System;
using System.Threading;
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

        /// <summary>
        /// For loops that live as long as a connection: the action gets its own thread, named when a
        /// name is given, and a fault goes to the central handler.
        /// </summary>
        public static Task Run(Action action, string? threadName)
        {
            var task = Task.Factory.StartNew(() =>
            {
                if (threadName != null)
                {
                    Thread.CurrentThread.Name = threadName;
                }

                action();
            }, TaskCreationOptions.LongRunning);
            task.ContinueWith(t => new UncaughtExceptionCentral().HandleUnhandledException(t.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }

        public static Task Run(Func<Task> function, CancellationToken cancellationToken = default)
        {
            var task = Task.Run(function, cancellationToken);
            task.ContinueWith(t => new UncaughtExceptionCentral().HandleUnhandledException(t.Exception?.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }

        /// <summary>
        /// The returned task never faults: on an exception the handler gets it and the result is
        /// the default value.
        /// </summary>
        public static Task<T> Run<T>(Action<Exception> errorHandler, Func<T> function)
        {
            return Task.Run(() =>
            {
                try
                {
                    return function();
                }
                catch (Exception e)
                {
                    errorHandler(e);
                    return default;
                }
            });
        }
    }
}
