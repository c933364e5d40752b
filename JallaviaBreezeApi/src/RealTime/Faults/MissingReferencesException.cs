/*
 * An exception that carries only a message, with no inner exception or extra data.
 */
namespace Jallavia.Breeze.Api.RealTime.Faults
{
    public class MissingReferencesException : Exception
    {
        public MissingReferencesException(string message) : base(message)
        {
        }
    }
}
