/*
 * Extends the generic TCP server to broadcast runtime events, prediction objects and measurements
 * as JSON strings to all connected clients. An optional periodic timer sends a ping event while
 * clients are connected. A general runtime event raised with no clients is kept and broadcast when
 * the first client connects. Prediction and measurement data raised with no clients are dropped.
 * Dispose cancels the ping loop and releases its timer before the base server is disposed.
 */
using System.Net.Sockets;
using System.Threading;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Util.Prediction;
using NLog;
using PredictionObject = Jallavia.Breeze.Api.Entry.Samples.PredictionObject;

namespace Jallavia.Breeze.Runtime.Tcp;

public class EventTcpServer : TcpServer<string>, IDisposable
{
    /// <summary>
    /// Serialized once and reused for every ping.
    /// </summary>
    private static readonly string PingEventJson = new RuntimeEvent(CodedMessage.Ping).ToJson(false);

    protected override Logger Logger { get; } = LogManager.GetCurrentClassLogger();

    private readonly PeriodicTimer? _pingTimer;
    private readonly CancellationTokenSource _cts = new();
    private RuntimeEvent? _eventToSendOnConnect;

    public EventTcpServer(int port, int pingIntervalInSec)
        : base("Event", port, true, 1000000L)
    {
        // A zero or negative interval disables pinging; _pingTimer then stays null and
        // MonitorPingAsync never starts.
        if (pingIntervalInSec > 0)
        {
            _pingTimer = new PeriodicTimer(TimeSpan.FromSeconds(pingIntervalInSec));
            MonitorPingAsync(_cts.Token); // fire-and-forget OK for bg service
        }
    }

    protected override AbstractConnectedClient<string> CreateClient(IMovedDisposable<TcpClient> tcpClient)
        => new ConnectedClient(tcpClient);

    private async Task MonitorPingAsync(CancellationToken token)
    {
        try
        {
            // Once the token is cancelled, WaitForNextTickAsync throws OperationCanceledException,
            // which ends the loop through the empty catch below.
            while (await _pingTimer!.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                if (HasClients)
                {
                    try
                    {
                        // A failed ping is only logged, so one error doesn't stop later pings.
                        BroadcastData(PingEventJson);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to broadcast ping");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Broadcast(RuntimeEvent runtimeEvent)
    {
        if (!HasClients)
        {
            Logger.DebugDebounced($"Deferring event {runtimeEvent.Event} until client connects", runtimeEvent.Event);
            // Only the latest deferred event is kept; earlier ones are lost.
            _eventToSendOnConnect = runtimeEvent;
            return;
        }

        var eventJson = runtimeEvent.ToJson(false);
        // Events with ShouldLog false are still broadcast, just not logged.
        if (runtimeEvent.ShouldLog)
        {
            Logger.TraceDebounced($"Broadcasting event {runtimeEvent}", runtimeEvent.Event);
            Logger.DebugDebounced(eventJson, runtimeEvent.Event);
        }
        BroadcastData(eventJson);
    }

    public void Broadcast(PredictionObject predictionObject)
    {
        if (!HasClients)
        {
            return;
        }

        // The prediction JSON becomes the payload of a coded message, so clients receive it inside
        // a runtime event envelope; measurements below are wrapped the same way.
        var runtimeEvent = new RuntimeEvent(new CodedMessage(CodedMessage.PredictionObject, predictionObject.ToJson(false)));
        BroadcastData(runtimeEvent.ToJson(false));
    }

    public void Broadcast(MeasurementEvent measurementEvent)
    {
        if (!HasClients)
        {
            return;
        }
        var runtimeEvent = new RuntimeEvent(new CodedMessage(CodedMessage.Measurement, measurementEvent.ToJson(false)));
        BroadcastData(runtimeEvent.ToJson(false));
    }

    protected override void OnFirstClientConnected()
    {
        // The deferred event is replayed once and then cleared.
        if (_eventToSendOnConnect is { } runtimeEvent)
        {
            Broadcast(runtimeEvent);
            _eventToSendOnConnect = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first makes the pending tick wait end with cancellation before the timer
            // and token source are disposed.
            _cts.Cancel();
            _pingTimer?.Dispose();
            _cts.Dispose();
        }
        base.Dispose(disposing);
    }
}
