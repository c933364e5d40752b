/*
 * Holds the outgoing items of a TCP server in one list shared by all its clients, guarded by
 * _sendQueueLock, with a separate interlocked byte total. Enqueue drops and disposes items once
 * the element limit is reached. At most every five seconds it then logs and publishes an overflow
 * through the static EventAggregator. Managers created with shouldSendErrorEvent subscribe to that
 * event and put a prebuilt overflow error line at the front of the queue for each client, so an
 * overflow in any manager reaches the clients of every subscribed one. Items are taken in order by
 * TryDequeue and disposed when cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.RemoteAccess;
using NLog;

namespace Jallavia.Breeze.Runtime.Tcp;
public class SendQueueManager<T>
{
    private const double ErrorEventIntervalSeconds = 5.0;

    public List<AbstractConnectedClient<T>> ConnectedClients { get; } = new();

    private readonly List<SendDataDto> _sendQueue = new();
    private readonly Lock _sendQueueLock = new();
    private readonly Logger _logger;
    private readonly byte[]? _queueOverflowJsonMessage;
    private long _sendQueueCurrentSize;
    private long _packagesDropped = 0;
    private DateTime _lastErrorEventSentTime = DateTime.MinValue;
    private readonly long _maxElements;
    private readonly string _name;

    public SendQueueManager(string name, long maxElements = 1000000L, bool shouldSendErrorEvent = false)
    {
        _maxElements = maxElements;
        _name = name;
        // Example: name "Event" gives the logger
        // "Jallavia.Breeze.Runtime.Tcp.SendQueueManager`Event".
        _logger = LogManager.GetLogger($"{typeof(SendQueueManager<T>).Namespace}.{nameof(SendQueueManager<T>)}`{name}");

        if (shouldSendErrorEvent)
        {
            var eventJson = new RuntimeEvent(new CodedException(CodedMessage.SendQueueOverflow, LogType.Error)).ToJson(false);
            var byteCount = Encoding.UTF8.GetByteCount(eventJson);
            // The two extra bytes hold the CR LF terminator after the encoded JSON.
            _queueOverflowJsonMessage = new byte[byteCount + 2];
            Encoding.UTF8.GetBytes(eventJson, 0, eventJson.Length, _queueOverflowJsonMessage, 0);
            // Append \r\n
            _queueOverflowJsonMessage[^2] = TcpServer<T>.CR;
            _queueOverflowJsonMessage[^1] = TcpServer<T>.LF;
            EventAggregator.Instance.QueueOverflowEvent += OnQueueOverflow;
        }
        else
        {
            _queueOverflowJsonMessage = null;
        }
    }

    private void OnQueueOverflow(object? sender, string source)
    {
        _logger.Debug("Sending overflow error message - from source: " + source);
        foreach (var connectedClient in ConnectedClients)
        {
            using (_sendQueueLock.EnterScope())
            {
                // Initial count 99 keeps ShouldReturnData false, so clearing these entries never
                // subtracts bytes; they are queued with ShouldCountBytes false, so they are never
                // added either.
                var dto = new SendDataDto(new SharedArray(_queueOverflowJsonMessage!, 99), false,
                    _queueOverflowJsonMessage!.Length, connectedClient);
                // Index 0 puts the error ahead of all data already queued.
                _sendQueue.Insert(0, dto);
            }
        }
    }

    public long SendQueueCurrentSize => Interlocked.Read(ref _sendQueueCurrentSize);

    public long Enqueue(SendDataDto dto)
    {
        // When full, the new item is dropped, not an old one.
        if (Count() >= _maxElements)
        {
            _packagesDropped++;
            dto.Dispose();
            var now = DateTime.UtcNow;
            // Example: drops at 0 s, 3 s and 5.2 s publish at 0 s and 5.2 s; the warning at 5.2 s
            // reports 2 drops since the last reset, then the counter returns to zero.
            if ((now - _lastErrorEventSentTime).TotalSeconds >= ErrorEventIntervalSeconds)
            {
                _lastErrorEventSentTime = now;
                _logger.Warn($"SendQueue is full (max elements: {_maxElements}). Packages dropped {_packagesDropped}");
                _packagesDropped = 0;
                EventAggregator.Instance.PublishQueueOverflow(this, _name);
            }
            return SendQueueCurrentSize;
        }
        using (_sendQueueLock.EnterScope())
        {
            _sendQueue.Add(dto);
            if (dto.ShouldCountBytes)
            {
                // Returns the new byte total including this item.
                return AddQueueByteSize(dto.ByteCount);
            }
        }
        return SendQueueCurrentSize;
    }

    public int Count()
    {
        using (_sendQueueLock.EnterScope())
        {
            return _sendQueue.Count;
        }
    }

    /// <summary>
    /// First in, first out; the byte total is not changed here.
    /// </summary>
    public bool TryDequeue(out SendDataDto? dto)
    {
        using (_sendQueueLock.EnterScope())
        {
            if (_sendQueue.Count > 0)
            {
                dto = _sendQueue[0];
                _sendQueue.RemoveAt(0);
                return true;
            }
            else
            {
                dto = null;
                return false;
            }
        }
    }

    public void Clear()
    {
        using (_sendQueueLock.EnterScope())
        {
            while (_sendQueue.Count > 0)
            {
                var element = _sendQueue[0];
                _sendQueue.RemoveAt(0);
                // Bytes are subtracted only for entries whose array would go back to the pool.
                if (element.ShouldReturnArray)
                {
                    AddQueueByteSize(-element.ByteCount);
                }
                element.Dispose();
            }
        }
        ConnectedClients.Clear();
        _logger.Debug("SendQueue cleared");
    }

    public void ClearDtosForClient(AbstractConnectedClient<T> connectedClient)
    {
        using (_sendQueueLock.EnterScope())
        {
            // ToList materializes the matches so removing from _sendQueue doesn't disturb the
            // enumeration.
            var elementsLeaving = _sendQueue.Where(x => x.ConnectedClient.Equals(connectedClient)).ToList();
            foreach (var element in elementsLeaving)
            {
                if (element.ShouldReturnArray)
                {
                    AddQueueByteSize(-element.ByteCount);
                }

                element.Dispose();
                _sendQueue.Remove(element);
            }

            _logger.Debug("Cleared queue for frames of client - elements removed " + elementsLeaving.Count);
        }
    }

    public long AddQueueByteSize(long byteSize)
    {
        // Interlock is used to avoid 'lost' values as the size is also altered in the send loop
        return Interlocked.Add(ref _sendQueueCurrentSize, byteSize);
    }

    public record SendDataDto(SharedArray Data, bool ShouldCountBytes, int ByteCount, AbstractConnectedClient<T> ConnectedClient) : IDisposable
    {
        public bool ShouldReturnArray => Data.ShouldReturnData;
        private bool _disposed;

        /// <summary>
        /// The flag makes repeated Dispose calls on one item take only one reference from the
        /// shared array.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Data.Dispose();
            }
            _disposed = true;
        }
    }

    public sealed class EventAggregator
    {
        /// <summary>
        /// A single process-wide instance links publishers and subscribers across all managers.
        /// </summary>
        public static EventAggregator Instance { get; } = new EventAggregator();
        public event EventHandler<string>? QueueOverflowEvent;

        public void PublishQueueOverflow(object sender, string sourceName)
        {
            QueueOverflowEvent?.Invoke(sender, sourceName);
        }
    }
}
