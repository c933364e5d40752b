/*
 * Attaches a CodedMessage and a log type, Error unless given, to an exception. The string and
 * override-message constructors build a new CodedMessage and chain to the first constructor, which
 * passes the message's ToString text to Exception. The inner-exception constructor passes only its
 * Message text.
 */
using System;

namespace Jallavia.Breeze.Api.ErrorHandling
{
    /// <summary>
    /// Wraps an exception with a CodedMessage
    /// </summary>
    public class CodedException : Exception
    {
        public CodedException(CodedMessage codedMessage, LogType type = LogType.Error) : base(codedMessage.ToString())
        {
            CodedMessage = codedMessage;
            Type = type;
        }

        public CodedException(CodedMessage codedMessage, Exception ex, LogType type = LogType.Error) : base(codedMessage.Message, ex)
        {
            CodedMessage = codedMessage;
            Type = type;
        }

        public CodedException(string message) : this(new CodedMessage(CodedMessage.GeneralError, message), LogType.Error)
        {
        }

        public CodedException(CodedMessage baseCodedMessage, string overrideMessage) 
            : this(new CodedMessage(baseCodedMessage, overrideMessage), LogType.Error)
        {
        }

        public CodedMessage CodedMessage { get; }
        public LogType Type { get; }
    }
}
