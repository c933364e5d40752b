/*
 * Routes messages from the zalnetia native logger into NLog through one shared, reference-counted
 * callback. GetLoggerCallback creates the native logger and the callback on first use, and it adds
 * each caller's error handler to the shared list. Every call must be matched by one Dispose, and
 * only the last Dispose tears down the native logger and clears the instance. The handle override
 * formats each message and drops it if it equals the previous one. It then logs the message by
 * level or, for errors, passes it to the registered handlers as a CodedException instead of
 * logging it.
 */
using System.Threading;
using zalnetia;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Logger = zalnetia.Logger;

namespace Jallavia.Hardware.ZalneTia;

public class ZalneTiaLoggerCallback : LoggerCallback
{
    private static readonly Lock Lock = new();
    /// <summary>
    /// Shared by all callers; it is set under Lock and cleared when the counter returns to zero.
    /// </summary>
    private static ZalneTiaLoggerCallback? _instance;
    /// <summary>
    /// Number of GetLoggerCallback calls not yet matched by a Dispose; ShouldSendEvent also reads
    /// it to tell when shutdown has begun.
    /// </summary>
    private static int _instanceCounter = 0;
    private readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

    private readonly List<Action<Exception>> _onErrorList = [];
    /// <summary>
    /// Last formatted message, used to drop exact repeats; the timestamp suffix is part of it, so a
    /// repeat only matches when both carry the same suffix or neither has one.
    /// </summary>
    private string _lastMessage = "";

    public static ZalneTiaLoggerCallback GetLoggerCallback(Action<Exception>? onError = null)
    {
        // We use a atomic integer to keep track of the number of active instances.
        // Once all instances are disposed we clear the static instance.
        Interlocked.Increment(ref _instanceCounter);

        if (_instance is null)
            lock (Lock)
            {
                if (_instance is null) // recheck
                {
                    // The native logger singleton is created once, together with the first
                    // callback, and is disposed again by the last Dispose.
                    Logger.createInstance(false);
                    _instance = new ZalneTiaLoggerCallback(onError);
                    // Returning here keeps the first caller's handler, already added by the
                    // constructor, from being added a second time below.
                    return _instance;
                }
            }

        if (onError != null) _instance._onErrorList.Add(onError);

        return _instance;
    }

    private ZalneTiaLoggerCallback(Action<Exception>? onError)
    {
        if (onError != null) _onErrorList.Add(onError);
    }

    public override void handle(long aSecondsSinceEpoch, ulong aMilliseconds,
        Logger.zalnetia_logtype_t aType, string aMessage)
    {
        // Native timestamps arrive as whole epoch seconds plus milliseconds; for example (1000,
        // 250) becomes 1000.25 s after the epoch.
        var offset = DateTimeOffset.FromUnixTimeSeconds(aSecondsSinceEpoch).AddMilliseconds(aMilliseconds);
        var message = GetMessage(aType, aMessage, offset.ToLocalTime());

        if (string.Equals(_lastMessage, message))
            return;

        _lastMessage = message;

        switch (aType)
        {
            case Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_STATUS:
                _logger.Info(message);
                break;
            case Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_DEBUG:
                _logger.Debug(message);
                break;
            case Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_ERROR:
            {
                // With no handlers, or for messages that ShouldSendEvent rejects, errors fall
                // through to the NLog error log; when handlers are invoked, the message is not
                // logged here.
                if (_onErrorList.Count > 0 && ShouldSendEvent(message))
                {
                    foreach (var onError in _onErrorList)
                        onError.Invoke(new CodedException(
                            CodedMessage.ZalneTiaError,
                            message));
                    break;
                }

                _logger.Error(message);
                break;
            }
            // SEVERE and TIME both map to Warn; any other type is not logged but still becomes
            // _lastMessage.
            case Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_SEVERE:
            case Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_TIME:
                _logger.Warn(message);
                break;
        }
    }

    private static bool ShouldSendEvent(string? message)
    {
        // A counter of zero means the last Dispose is running, so during shutdown errors are
        // logged rather than raised to handlers.
        return
            !string.IsNullOrEmpty(message) &&
            !message.Contains("Unable to set background") &&
            _instanceCounter != 0; // Do not send event is instance is closing down
    }

    private static string GetMessage(Logger.zalnetia_logtype_t type, string message, DateTimeOffset timestamp)
    {
        // Strips the native level prefix, so an ERROR message "ERROR: lost link" becomes "lost
        // link"; for an unknown type the prefix checked is just ": ".
        var typeName = GetTypeName(type) + ": ";
        if (message.StartsWith(typeName))
            message = message[typeName.Length..];

        // A timestamp more than 10 ms away from the local clock is appended, e.g. "lost link
        // (12:00:00.250)"; messages close to the current time stay bare.
        if (Math.Abs((DateTime.Now - timestamp).TotalMilliseconds) > 10)
            return $"{message} ({timestamp:HH:mm:ss.fff})";

        return message;
    }


    private static string GetTypeName(Logger.zalnetia_logtype_t type) =>
        type switch
        {
            Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_STATUS => "INFO",
            Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_DEBUG => "DEBUG",
            Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_ERROR => "ERROR",
            Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_SEVERE => "WARN",
            Logger.zalnetia_logtype_t.ZALNETIA_LOGTYPE_TIME => "PERF",
            _ => ""
        };

    protected override void Dispose(bool disposing)
    {
        // We use a atomic integer to keep track of the number of active instances.
        // Once all instances are disposed we clear the static instance.
        if (Interlocked.Decrement(ref _instanceCounter) != 0) return;

        // Only the final Dispose reaches this point; it releases the native logger singleton and
        // drops the handlers, so the next GetLoggerCallback starts afresh.
        base.Dispose(disposing);
        Logger.getInstance().Dispose();
        _onErrorList.Clear();
        _instance = null;
    }
}
