namespace Jallavia.Breeze.Runtime.RemoteAccess;

public class EventServerOptions
{
    // internal properties as they shouldn't be exposed outside the runtime, only used for injecting the options to the Runtime
    internal string EventServerHostName { get; }
    internal int EventServerPort { get; }
    internal bool UseEventServer { get; }

    public EventServerOptions(bool useEventServer = false, string eventServerHostName = "127.0.0.1", int? eventServerPort = 4000)
    {
        UseEventServer = useEventServer;

        // the other properties are not needed if we do not use the event server
        if (!useEventServer)
            return;

        EventServerHostName = eventServerHostName;
        // A null port falls back to 4000. When the event server is off, the host name stays null
        // and the port stays 0.
        EventServerPort = eventServerPort ?? 4000;
    }
}
