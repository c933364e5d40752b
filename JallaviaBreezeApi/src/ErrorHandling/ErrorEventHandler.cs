/*
 * Declares a delegate type for callbacks that receive an exception.
 */
namespace Jallavia.Breeze.Api.ErrorHandling
{
    public class ErrorEventHandler
    {
        public delegate void OnErrorEventHandler(Exception exception);
    }
}
