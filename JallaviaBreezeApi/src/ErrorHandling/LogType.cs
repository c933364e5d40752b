namespace Jallavia.Breeze.Api.ErrorHandling
{
    /// <summary>
    /// How a coded exception is reported; the name is sent as the event name of its runtime event.
    /// </summary>
    public enum LogType
    {
        Error,
        Warn,
        MsgOnlyNoStack,
        Important
    }
}
