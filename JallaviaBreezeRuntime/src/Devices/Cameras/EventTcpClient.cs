/*
 * Keeps an outgoing TCP connection to an event server and writes RuntimeEvents to it as ASCII JSON
 * lines ending in CRLF. Start runs ConnectToServer, which retries the connection every 100 ms. On
 * each connect it sends BreezeRuntimeStarted and then any postponed event, and it polls for a
 * disconnect before reconnecting. _sendLock keeps the polling loop and senders from using
 * _tcpClient at the same time. While disconnected, only the latest non-prediction event is kept.
 * Dispose sets _stop and waits up to 10 s for the loop's finally block to signal _stoppedEvent.
 */
using System.Net.Sockets;
using System.Text;
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Devices.Cameras;

public class EventTcpClient
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly string _hostName;
    private readonly int _port;
    private TcpClient? _tcpClient;
    private readonly object _sendLock;
    private bool _stop;
    private readonly ManualResetEvent _stoppedEvent;
    private readonly Action<Exception> _errorHandler;
    /// <summary>
    /// Holds one postponed event; a later event sent while disconnected replaces it.
    /// </summary>
    private RuntimeEvent? _eventToSendOnConnect;

    public EventTcpClient(Action<Exception> errorHandler, EventServerOptions eventServerOptions)
    {
        // Falls back to loopback when no host name is configured.
        _hostName = eventServerOptions.EventServerHostName ?? "127.0.0.1";
        _port = eventServerOptions.EventServerPort;
        _sendLock = new object();
        // Starts signaled so Stop returns at once if the loop never ran; ConnectToServer resets
        // it.
        _stoppedEvent = new ManualResetEvent(true);
        _errorHandler = errorHandler;
    }

    /// <summary>
    /// Finalization goes through Dispose, so it too waits for the loop to stop.
    /// </summary>
    ~EventTcpClient()
    {
        Dispose();
    }

    public void Start()
    {
        ExceptionHandlingTask.Run(_errorHandler, ConnectToServer);
    }

    private void Stop()
    {
        _stop = true;
        // Waits up to 10 seconds for the loop's finally block.
        _stoppedEvent.WaitOrThrow(TimeSpan.FromSeconds(10));
    }

    private void ConnectToServer()
    {
        _stoppedEvent.Reset();
        try
        {
            while (!_stop)
            {
                Logger.Info("Trying to connect to Event Server...");
                while (!_stop)
                    try
                    {
                        // The constructor connects synchronously; on failure the attempt repeats
                        // after 100 ms until stopped.
                        _tcpClient = new TcpClient(_hostName, _port);
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }

                // A stop during retries skips the handshake and disconnect polling.
                if (_stop)
                    break;

                Logger.Info("Connected to Event Server");
                try
                {
                    // Sent first on every connect and reconnect, before the postponed event.
                    SendToEventServer(new RuntimeEvent(CodedMessage.BreezeRuntimeStarted));
                    if (_eventToSendOnConnect != null)
                    {
                        SendToEventServer(_eventToSendOnConnect);
                        _eventToSendOnConnect = null;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }

                // Polls every 100 ms for disconnect; incoming bytes are read and discarded, the loop
                // only watches its state.
                while (!_stop)
                {
                    lock (_sendLock)
                    {
                        if (_tcpClient != null)
                        {
                            // If data is available discard it and keep listening for disconnect
                            if (_tcpClient.Available > 0)
                                _tcpClient.GetStream().Read(new byte[_tcpClient.Available], 0, _tcpClient.Available);

                            // A socket that polls readable with no data available means the peer
                            // closed; nulling _tcpClient makes senders postpone and the outer loop
                            // reconnect.
                            if (!_tcpClient.Connected ||
                                (_tcpClient.Client.Poll(1, SelectMode.SelectRead) &&
                                 !_tcpClient.GetStream().DataAvailable))
                            {
                                Logger.Warn("Event Server disconnected");
                                _tcpClient = null;
                                break;
                            }
                        }
                    }

                    Thread.Sleep(100);
                }
            }
        }
        catch (ThreadAbortException)
        {
            //ignored, this happen when application stop
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
        finally
        {
            // Closing under the lock keeps it from overlapping a write.
            lock (_sendLock)
            {
                _tcpClient?.Close();
            }

            // Releases Stop's wait.
            _stoppedEvent.Set();
        }
    }

    public void SendToEventServer(RuntimeEvent runtimeEvent)
    {
        try
        {
            // Prediction events are never postponed or logged at Info.
            var isPrediction = runtimeEvent.Event == RuntimeEvent.PredictionObjectEventName;
            // This check is unlocked; the byte overload checks again under the lock.
            if (_tcpClient == null)
            {
                if (!isPrediction)
                {
                    Logger.Debug($"Postponing sending event {runtimeEvent.Event} to Event Server until it has connected");
                    _eventToSendOnConnect = runtimeEvent;
                }

                return;
            }

            var valueString = runtimeEvent.ToJson(false);
            if (!isPrediction)
            {
                Logger.Info($"Sending event {runtimeEvent.Event} to Event Server");
                Logger.Debug(valueString);
            }

            // Encoding.ASCII replaces any non-ASCII character with '?'.
            SendToEventServer(Encoding.ASCII.GetBytes(valueString));
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    private void SendToEventServer(byte[] data)
    {
        lock (_sendLock)
        {
            if (_tcpClient == null)
                return;

            var stream = _tcpClient.GetStream();
            // Disabling Nagle sends each event without waiting to batch it; the read timeout also
            // bounds the polling loop's discard reads.
            _tcpClient.NoDelay = true;
            stream.ReadTimeout = 250;
            stream.Write(data, 0, data.Length);
            // CRLF ends each event, so the server can split the stream per event.
            stream.Write(Encoding.ASCII.GetBytes("\r\n"), 0, "\r\n".Length);
            stream.Flush();
        }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
