/*
 * Logs a CodedException at Error level as "Name: text". The text is the coded message's own, or
 * the exception's Message when that is null or empty.
 */
using NLog;

namespace Jallavia.Breeze.Api.ErrorHandling
{
    public static class LoggerExtension
    {
        public static void CodedException(this Logger logger, CodedException codedException)
        {
            var name = codedException.CodedMessage.Name;
            var message = !string.IsNullOrEmpty(codedException.CodedMessage.Message) ?
                codedException.CodedMessage.Message : codedException.Message;
            logger.Error($"{name}: {message}");
        }
    }
}
