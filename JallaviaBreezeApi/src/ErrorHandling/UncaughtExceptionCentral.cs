/*
 * Routes uncaught exceptions to one registered handler, or logs them when none is registered; they
 * come either from the AppDomain event or from callers of the instance method. The static
 * constructor subscribes to AppDomain.CurrentDomain.UnhandledException once, before the class is
 * first used. Because of this, even a call to RegisterDomainUncaughtExceptionHandler hooks the
 * event.
 */
using System;
using NLog;

namespace Jallavia.Breeze.Api.ErrorHandling
{
    public class UncaughtExceptionCentral
    {
        private static readonly Logger Logger;
        private static Action<Exception> _currentDomainUnhandledException;

        static UncaughtExceptionCentral()
        {
            Logger = LogManager.GetCurrentClassLogger();
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
        }

        /// <summary>
        /// Replaces any earlier handler; passing null returns to the default logging.
        /// </summary>
        public static void RegisterDomainUncaughtExceptionHandler(Action<Exception> currentDomainUnhandledException)
        {
            _currentDomainUnhandledException = currentDomainUnhandledException;
        }

        public void HandleUnhandledException(Exception exception)
        {
            if (_currentDomainUnhandledException != null)
            {
                _currentDomainUnhandledException.Invoke(exception);
            }
            else
            {
                // Wrapping with isTerminating false lets a direct call share the event's default
                // path. A null exception reaches the branch that logs a non-Exception object.
                DefaultCurrentDomainUnhandledException(new UnhandledExceptionEventArgs(exception, false));
            }
        }

        public static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (_currentDomainUnhandledException != null)
            {
                _currentDomainUnhandledException.Invoke((Exception) e.ExceptionObject);
            }
            else
            {
                DefaultCurrentDomainUnhandledException(e);
            }
        }

        private static void DefaultCurrentDomainUnhandledException(UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                Logger.Error(exception, "Uncaught exception");
            }
            else
            {
                Logger.Error($"Uncaught exception that was not an exception but.. {e.ExceptionObject}");
            }
        }
    }
}
