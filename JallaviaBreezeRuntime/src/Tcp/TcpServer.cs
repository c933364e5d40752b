/*
 * Accepts TCP clients on one port and delivers outgoing data to them through a queue drained by a
 * single background thread. Start launches that thread and an async accept loop, then blocks until
 * the listener is up. Each accepted client goes into both the server's list and the send queue's
 * client list, and leaves both when it closes or a send to it fails. The send methods encode data
 * into a pooled array wrapped in a SharedArray sized to the recipient count, and enqueue one entry
 * per client. Stop sets a shared flag, cancels accepting, cleans up clients, joins the send thread
 * and waits for the accept loop.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.BreezeDevice.Util;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tcp;

public abstract class TcpServer<T> : IDisposable
{
    public const byte CR = 13;
    public const byte LF = 10;
    /// <summary>
    /// Text messages end with the two bytes CR LF, which this length accounts for.
    /// </summary>
    private const int LineEndingLength = 2;

    /// <summary>
    /// Also serves as the lock that guards this list, the send queue's client list and every
    /// broadcast loop.
    /// </summary>
    private readonly List<AbstractConnectedClient<T>> _connectedClients = [];
    protected readonly SendQueueManager<T> SendQueue;
    protected readonly Thread SendThread;
    /// <summary>
    /// Set by the accept loop once the listener has started, so that Start can block until then.
    /// </summary>
    private readonly ManualResetEvent _startListeningEvent = new(false);
    private readonly string _name;
    private Task? _listenClientTask;
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private bool _isDisposed = false;

    /// <summary>
    /// Read without a lock by the send thread and the accept loop, so it is volatile to make Stop's
    /// write visible to both.
    /// </summary>
    private volatile bool _stop;

    protected abstract Logger Logger { get; }

    static TcpServer()
    {
        // A static constructor in a generic class runs once for each closed type T, before that
        // type is first used.
        Ws2CleanupTrampolineHook.Initialize();
    }

    protected TcpServer(string name, int port, bool shouldSendErrorEvent = false, long maxElementsInSendQueue = 1000000)
    {
        if (port is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 0-65535");
        }

        _name = name;
        Port = port;
        SendQueue = new SendQueueManager<T>(_name, maxElementsInSendQueue, shouldSendErrorEvent);
        // Runs as a background thread, so it does not keep the process alive. Because a Thread
        // cannot be restarted, Start can succeed only once per instance.
        SendThread = new Thread(ProcessSendQueue)
        {
            IsBackground = true,
            Name = _name + " Worker"
        };
    }

    public int Port { get; }

    public bool IsRunning { get; private set; }

    public bool HasClients
    {
        get
        {
            lock (_connectedClients)
            {
                return _connectedClients.Count > 0;
            }
        }
    }

    public void Start()
    {
        Logger.Debug("Started at port {Port}", Port);

        _startListeningEvent.Reset();

        // TryReset returns false once the source has been cancelled, as after a previous Stop, and
        // the accept loop would then start with a cancelled token.
        if (!_cancellationTokenSource.TryReset())
        {
            Logger.Warn("Cannot reset CancellationToken");
        }

        SendThread.Start();
        _listenClientTask = ExceptionHandlingTask.Run(ListenForClient, _cancellationTokenSource.Token);

        // Waits at most 10 seconds for the accept loop to signal that the listener has started.
        _startListeningEvent.WaitOrThrow(TimeSpan.FromSeconds(10));
    }

    public void Stop()
    {
        // Set before cancelling, so both the accept loop and the send loop see it and exit their
        // while loops.
        _stop = true;
        _cancellationTokenSource.Cancel();

        lock (_connectedClients)
        {
            foreach (var connectedClient in _connectedClients)
            {
                connectedClient.CleanUp();
            }
            _connectedClients.Clear();
        }

        if (SendThread.IsAlive)
        {
            // Gives the send thread up to 10 seconds to notice _stop. On timeout it is left
            // running and only a warning is logged.
            var joined = SendThread.Join(TimeSpan.FromSeconds(10));
            if (!joined)
            {
                Logger.Warn("Join send thread timed out");
            }
        }

        // Under the client lock, as a closing client's RemoveClient changes the same client list.
        lock (_connectedClients) SendQueue.Clear();


        // Waits for the accept loop to finish, which includes disposing the listener in its
        // finally block.
        _listenClientTask?.Wait();
        _listenClientTask = null;

        Logger.Debug("Stopped");
    }

    private async Task ListenForClient()
    {
        TcpListener? listener = null;
        try
        {
            listener = TcpListener.Create(Port);

            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

            listener.Start();
            IsRunning = true;
            // Cleared before Start returns, so a Stop issued right after Start is not overwritten.
            _stop = false;
            _startListeningEvent.Set();
            while (!_stop)
            {
                try
                {
                    // Cancelling the token in Stop ends this await with
                    // OperationCanceledException, which the loop treats as a normal exit.
                    TcpClient? tcpClient = await listener.AcceptTcpClientAsync(_cancellationTokenSource.Token);
                    var movedTcpClient = new OwnedDisposable<TcpClient>(() => tcpClient);
                    // Disables Nagle's algorithm, so small writes go out at once instead of being
                    // coalesced.
                    tcpClient.NoDelay = true;
                    lock (_connectedClients)
                    {
                        // The client is created, registered and started inside the lock, so a
                        // broadcast never sees a client that is only partly added.
                        var connectedClient = CreateClient(movedTcpClient.HandOver());
                        _connectedClients.Add(connectedClient);
                        // The client receives a callback that removes it from both lists when it
                        // closes, and the handler that processes its requests.
                        connectedClient.Serve(_name, Port, () => RemoveClient(connectedClient), HandleRequest);
                        // Fires only when the list goes from empty to one client, so after a
                        // return to zero clients the next connection fires it again.
                        if (_connectedClients.Count == 1)
                        {
                            OnFirstClientConnected();
                        }

                        SendQueue.ConnectedClients.Add(connectedClient);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException ex) when (ex.SocketErrorCode is SocketError.Interrupted or SocketError.NotSocket)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other accept failure is logged unless stopping, and the loop keeps
                    // accepting.
                    if (_stop == false)
                    {
                        Logger.Warn($"{_name}:{Port} Exception caught from AcceptTcpClient:  {ex.Message}");
                    }
                }
            }
        }
        catch (SocketException ex)
        {
            Logger.Error($"{_name}:{Port} ({ex.ErrorCode}): {ex.Message}");
            throw;
        }
        finally
        {
            // Runs on every exit path, so IsRunning is false whenever the loop is not listening.
            listener?.Dispose();
            IsRunning = false;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected virtual void Yield()
    {

        // Called by the send thread when the queue is empty. On Windows it gives up the time slice
        // to another ready thread and sleeps 1 ms only when none is ready; elsewhere it always
        // sleeps 1 ms.
        if (OperatingSystem.IsWindows())
        {
            if (!Thread.Yield())
            {
                Thread.Sleep(1);
            }
        }
        else
        {
            Thread.Sleep(1);
        }
    }

    protected abstract AbstractConnectedClient<T> CreateClient(IMovedDisposable<TcpClient> tcpClient);

    protected virtual void OnFirstClientConnected() { }

    /// <summary>
    /// Reached from a client's close callback and from the send thread after a failed send. It
    /// holds the lock, so removal cannot interleave with a broadcast that is iterating the list.
    /// </summary>
    private void RemoveClient(AbstractConnectedClient<T> connectedClient)
    {
        lock (_connectedClients)
        {
            connectedClient.CleanUp();
            _connectedClients.Remove(connectedClient);
            // Queued entries for this client are dropped, so the send thread does not keep writing
            // to a closed socket.
            SendQueue.ClearDtosForClient(connectedClient);
            SendQueue.ConnectedClients.Remove(connectedClient);
        }
    }

    protected void SendData(string data, AbstractConnectedClient<T> connectedClient)
    {
        // The count includes CR LF. For "OK" it is 2 + 2 = 4 bytes: 'O', 'K', 13, 10. The rented
        // array may be larger, so ByteCount, not the array length, bounds the send.
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(data) + LineEndingLength;
        var arr = ArrayPool<byte>.Shared.Rent(byteCount);
        var length = System.Text.Encoding.UTF8.GetBytes(data.AsSpan(), arr);
        arr[length] = CR;
        arr[length + 1] = LF;
        SendData(new SendQueueManager<T>.SendDataDto(
                     new SharedArray(arr, 1), true, byteCount, connectedClient));
    }

    protected long SendData(SendQueueManager<T>.SendDataDto dataDto)
    {
        // After Stop, new data is dropped and 0 is returned instead of a queue size.
        if (_stop)
        {
            Logger.Warn("Not adding new data to send as stop has been set");
            return 0;
        }

        var queueByteSize = SendQueue.Enqueue(dataDto);

        if (!dataDto.ShouldCountBytes)
        {
            return queueByteSize;
        }

        // Only warn when the size surpasses a 100 MB threshold not yet warned about.
        // The compare-exchange advances the threshold so only one caller logs per crossing.
        const long warn_step = 100L * 1024L * 1024L;
        var threshold = _nextLoggingThreshold;
        if (queueByteSize >= threshold)
        {
            // Advances to the next multiple of 100 MB above the current size. At 250 MB: 250 / 100
            // = 2, plus 1 gives 3, so the next warning comes at 300 MB.
            var newThreshold = (queueByteSize / warn_step + 1) * warn_step;
            if (Interlocked.CompareExchange(ref _nextLoggingThreshold, newThreshold, threshold) == threshold)
            {
                Logger.WarnDebounced($"{_name}: Send queue size reached {queueByteSize / (1024 * 1024)} MB. Number of elements in queue {SendQueue.Count()}", $"SendQueueSizeReached_{_name}");
            }
        }

        return queueByteSize;
    }

    /// <summary>
    /// Starts at 100 MB and only rises, through the compare-exchange in SendData.
    /// </summary>
    private long _nextLoggingThreshold = 100L * 1024 * 1024;

    private void ProcessSendQueue()
    {
        while (!_stop)
        {
            if (SendQueue.TryDequeue(out var result))
            {
                try
                {
                    var totalBytesSent = 0;
                    // Socket.Send can write fewer bytes than requested, so it repeats until
                    // ByteCount bytes have gone. Each retry starts at the offset already sent.
                    while (totalBytesSent < result.ByteCount)
                    {
                        var bytesSent = result.ConnectedClient.Socket.Send(
                            result.Data.Array,
                            totalBytesSent,
                            result.ByteCount - totalBytesSent,
                            SocketFlags.None);
                        // A zero-byte send is treated as a reset connection, so the client is
                        // removed instead of the loop spinning forever.
                        if (bytesSent == 0)
                        {
                            throw new SocketException((int)SocketError.ConnectionReset);
                        }

                        totalBytesSent += bytesSent;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"{_name}:{Port} Error in ProcessSendQueue");
                    // A failed send drops only this client, and the thread goes on serving the
                    // others.
                    RemoveClient(result.ConnectedClient);
                }
                finally
                {
                    // Runs after every dequeued entry, whether the send succeeded or not, so the
                    // queue's byte size and the entry's resources are settled in both cases.
                    if (result.ShouldReturnArray)
                    {
                        SendQueue.AddQueueByteSize(-result.ByteCount);
                    }
                    result.Dispose();
                }
            }
            else
            {
                Yield();
            }
        }
    }

    /// <summary>
    /// Copies the header and then the buffer's DataStart..DataSize range into one pooled array.
    /// With a 16-byte header and DataSize 1000, sendSize is 1016. Returns the queue size from the
    /// last enqueue, or 0 with no clients.
    /// </summary>
    protected long BroadcastData(byte[] header, DataBuffer data)
    {
        var sendSize = data.DataSize + header.Length;
        var sendArray = ArrayPool<byte>.Shared.Rent(sendSize);
        long queueByteSize = 0;
        Buffer.BlockCopy(header, 0, sendArray, 0, header.Length);
        Buffer.BlockCopy(data.Data, data.DataStart, sendArray, header.Length, data.DataSize);
        lock (_connectedClients)
        {
            var count = _connectedClients.Count;
            // The SharedArray is created with the recipient count, because every client's entry
            // refers to the same array.
            var sharedArray = new SharedArray(sendArray, count);
            for (var i = 0; i < count; i++)
            {
                var connectedClient = _connectedClients[i];
                // True only for the last recipient, so a payload shared by several clients is
                // flagged on exactly one of its entries.
                var last = i == count - 1;
                queueByteSize = SendData(new SendQueueManager<T>.SendDataDto(sharedArray, last, sendSize, connectedClient));
            }
        }

        return queueByteSize;
    }

    /// <summary>
    /// Same layout as the DataBuffer overload, but the data comes from a span and the queue size is
    /// not returned.
    /// </summary>
    protected void BroadcastData(byte[] header, Span<byte> data, int dataSize)
    {
        var sendSize = dataSize + header.Length;
        var sendArray = ArrayPool<byte>.Shared.Rent(sendSize);
        Buffer.BlockCopy(header, 0, sendArray, 0, header.Length);
        var dataHeader = sendArray.AsSpan(header.Length);
        data.Slice(0, dataSize).CopyTo(dataHeader);
        lock (_connectedClients)
        {
            var count = _connectedClients.Count;
            var sharedArray = new SharedArray(sendArray, count);
            for (var i = 0; i < count; i++)
            {
                var connectedClient = _connectedClients[i];
                var last = i == count - 1;
                SendData(new SendQueueManager<T>.SendDataDto(sharedArray, last, sendSize, connectedClient));
            }
        }
    }

    protected long BroadcastData(byte[] header, List<BasePredictionLine> predictionLines)
    {
        long queueByteSize = 0;
        // The lines are laid end to end after the header. With an 8-byte header and lines of 10
        // and 20 bytes, they are copied at offsets 8 and 18, and sendSize is 38.
        var predictionSize = predictionLines.Sum(x => x.ByteCount);
        var sendSize = header.Length + predictionSize;
        var sendArray = ArrayPool<byte>.Shared.Rent(sendSize);
        Buffer.BlockCopy(header, 0, sendArray, 0, header.Length);
        var headerLength = header.Length;
        foreach (var predictionLine in predictionLines)
        {
            predictionLine.CopyDataForTransfer(sendArray, headerLength);
            headerLength += predictionLine.ByteCount;
        }
        lock (_connectedClients)
        {
            var count = _connectedClients.Count;
            var sharedArray = new SharedArray(sendArray, count);
            for (var i = 0; i < count; i++)
            {
                var connectedClient = _connectedClients[i];
                var last = i == count - 1;
                queueByteSize = SendData(new SendQueueManager<T>.SendDataDto(sharedArray, last, sendSize, connectedClient));
            }
        }

        return queueByteSize;
    }


    /// <summary>
    /// Text broadcast framed with CR LF like SendData(string), but one encoded array is shared by
    /// every connected client.
    /// </summary>
    protected void BroadcastData(string data)
    {
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(data) + LineEndingLength;
        var arr = ArrayPool<byte>.Shared.Rent(byteCount);
        var length = System.Text.Encoding.UTF8.GetBytes(data.AsSpan(), arr);
        arr[length] = CR;
        arr[length + 1] = LF;
        lock (_connectedClients)
        {
            var count = _connectedClients.Count;
            var sharedArray = new SharedArray(arr, count);
            for (int i = 0; i < count; i++)
            {
                var connectedClient = _connectedClients[i];
                var last = i == count - 1;
                SendData(new SendQueueManager<T>.SendDataDto(sharedArray, last, byteCount, connectedClient));
            }
        }
    }

    /// <summary>
    /// By default answers the sender with its own request in quotes.
    /// </summary>
    protected virtual void HandleRequest(T request, AbstractConnectedClient<T> connectedClient)
    {
        SendData($"Client sent \"{request}\"", connectedClient);
    }

    /// <summary>
    /// Standard dispose pattern; _isDisposed makes repeated calls no-ops. An exception from Stop is
    /// passed to ConsoleUtil.ExitWithFatalException, and the start event is disposed afterwards.
    /// </summary>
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
                catch (Exception ex)
                {
                    ConsoleUtil.ExitWithFatalException(Logger, ex, "TcpServer.Dispose");
                }
                _startListeningEvent.Dispose();
            }

            _isDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // Finalization is suppressed because Dispose has already released what a finalizer would.
        GC.SuppressFinalize(this);
    }
}
