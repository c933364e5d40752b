/*
 * Keeps a single outgoing TCP connection to the event server on a background task started by
 * Start. The task retries every 100 ms until it connects, and again after each disconnect. On
 * every connect it first sends a started event, then the one event that was postponed while no
 * connection existed. SendToEventServer writes each event as one JSON line and shares _tcpClient
 * with the loop under _clientLock, which also covers replacing or clearing the client. Dispose
 * sets the stop flag and waits for the loop to end, after which its finally block disposes the
 * current client.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.BreezeDevice.Util;

namespace Jallavia.Breeze.Runtime.Tcp;

public class EventTcpClient(Action<Exception> errorHandler, EventServerOptions eventServerOptions) : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Falls back to the loopback address when no host name is configured; the port is used as
    /// given.
    /// </summary>
    private readonly string _hostName = eventServerOptions.EventServerHostName ?? "127.0.0.1";
    private readonly int _port = eventServerOptions.EventServerPort;
    private TcpClient? _tcpClient;
    private readonly Lock _clientLock = new();
    private bool _stop;
    private Task? _clientTask;
    /// <summary>
    /// Holds only the latest event sent while disconnected; each newly postponed event replaces the
    /// previous one.
    /// </summary>
    private RuntimeEvent? _eventToSendOnConnect;
    private bool _isDisposed;

    public void Start()
    {
        // A second Start on the same instance throws while the task reference is set.
        if (_clientTask != null)
        {
            throw new InvalidOperationException("Cannot start EventTcpClient which is already running");
        }
        _clientTask = ExceptionHandlingTask.Run(errorHandler, ConnectToServer);
    }

    /// <summary>
    /// Only the flag is set here; the loop sees it at its next check, and Wait blocks until the
    /// task ends, so Dispose does not return while the loop still runs.
    /// </summary>
    private void Stop()
    {
        _stop = true;
        if (_clientTask != null)
        {
            _clientTask.Wait();
            _clientTask = null;
        }
    }

    private void ConnectToServer()
    {
        const int sleepTime = 100;

        try
        {
            // One pass of the outer loop covers a connect phase, a send of the start events and a
            // watch phase that lasts until the connection drops.
            while (!_stop)
            {
                Logger.Info("Trying to connect to Event Server...");
                while (!_stop)
                {
                    try
                    {
                        // The lock keeps SendToEventServer from seeing the client before NoDelay
                        // is set; NoDelay disables Nagle batching so short event lines go out at
                        // once.
                        using (_clientLock.EnterScope())
                        {
                            _tcpClient = new TcpClient(_hostName, _port);
                            _tcpClient.NoDelay = true;
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        // Any connect failure, such as a refused connection, is swallowed and
                        // retried after 100 ms until _stop is set.
                        Thread.Sleep(sleepTime);
                    }
                }

                if (_stop)
                {
                    return;
                }
                Logger.Info("Connected to Event Server");

                try
                {
                    // Errors here are only logged; the watch loop below still runs and detects a
                    // dead connection.
                    SendToEventServer(new RuntimeEvent(CodedMessage.BreezeRuntimeStarted));
                    if (_eventToSendOnConnect != null)
                    {
                        // SendToEventServer catches its own errors, so the postponed event is
                        // cleared even when writing it fails.
                        SendToEventServer(_eventToSendOnConnect);
                        _eventToSendOnConnect = null;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }

                while (!_stop)
                {
                    using (_clientLock.EnterScope())
                    {
                        if (_tcpClient != null)
                        {
                            // Incoming data is not used; it is read and dropped so that the
                            // check below sees only a closed connection.
                            if (_tcpClient.Available > 0)
                            {
                                _tcpClient.Client.Receive(new byte[_tcpClient.Available]);
                            }
                            // Poll with SelectRead returns true when data is readable or the peer
                            // has closed; because pending data was just drained, true with no
                            // DataAvailable means the connection is gone.
                            if (!_tcpClient.Connected
                                || (_tcpClient.Client.Poll(1, SelectMode.SelectRead)
                                    && !_tcpClient.GetStream().DataAvailable))
                            {
                                Logger.Warn("Event Server disconnected");
                                // Try reconnecting by breaking loop
                                _tcpClient = null;
                                // Leaves only the inner watch loop; the outer loop then starts a
                                // fresh connect attempt.
                                break;
                            }
                        }
                    }
                    Thread.Sleep(sleepTime);
                }
            }
        }
        catch (ThreadAbortException)
        {
        }
        catch (Exception e)
        {
            Logger.Error(e);
            // Rethrown after logging so the failure ends the task instead of being hidden here.
            throw;
        }
        finally
        {
            using (_clientLock.EnterScope())
            {
                _tcpClient?.Dispose();
            }
            Logger.Info("Disconnected from Event Server");
        }
    }

    public void SendToEventServer(RuntimeEvent runtimeEvent)
    {
        try
        {
            // Prediction-object events are never postponed and never logged.
            var isPredictionObject = runtimeEvent.Event == RuntimeEvent.PredictionObjectEventName;

            using (_clientLock.EnterScope())
            {
                if (_tcpClient == null)
                {
                    if (!isPredictionObject)
                    {
                        Logger.Debug($"Postponing sending event {runtimeEvent.Event} to Event Server until it has connected");
                        _eventToSendOnConnect = runtimeEvent;
                    }
                    return;
                }
                // Serializing and writing inside the lock keeps the client from being cleared
                // between the null check and the write.
                var json = runtimeEvent.ToJson(false);
                if (!isPredictionObject)
                {
                    Logger.Info($"Sending event {runtimeEvent.Event} to Event Server");
                    Logger.Debug(json);
                }
                // Each event is one ASCII line ending in CR LF; Encoding.ASCII turns any non-ASCII
                // character into '?'.
                SendToEventServer(Encoding.ASCII.GetBytes(json + "\r\n"));
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Called only from the overload above, which already holds _clientLock.
    /// </summary>
    private void SendToEventServer(byte[] data)
    {
        if (_tcpClient == null)
        {
            return;
        }
        var stream = _tcpClient.GetStream();
        stream.ReadTimeout = 500;
        stream.Write(data, 0, data.Length);
        stream.Flush();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                try
                {
                    Stop();
                }
                catch (Exception exception)
                {
                    // A failure while stopping, including a loop exception surfaced by Wait as an
                    // AggregateException, is passed to ConsoleUtil.ExitWithFatalException.
                    ConsoleUtil.ExitWithFatalException(Logger, exception, "EventTcpClient.Dispose");
                }
            }

            _isDisposed = true;
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
