/*
 * Runs an abstract TCP listener that accepts clients on a background task, wraps each in a
 * subclass-made client object and fans data out to all of them. Start blocks until the listener is
 * bound, and Stop cleans up clients, stops the listener and waits for the accept loop to end. The
 * two reset events carry that handshake between the caller and the loop. Every access to the
 * shared client list goes through its lock. Broadcasts walk the list backwards so that dropping a
 * failed client mid-loop does not skip the next one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Devices.Cameras
{
    public abstract class TcpServer<T> : IDisposable
    {
        /// <summary>
        /// Also used as the exclusive upper bound for the port and as the chunk size for large
        /// socket writes.
        /// </summary>
        private const int PacketSize = 65536;
        private const string LineEnding = "\r\n";

        private readonly string _name;
        /// <summary>
        /// Staging area for a header plus the first chunk of a DataBuffer broadcast. It is shared,
        /// so writes to it are serialized by the client-list lock held in BroadcastData.
        /// </summary>
        private readonly byte[] _buffer;
        private readonly int _port;
        private TcpListener _tcpListener;
        private bool _stop;

        protected abstract AbstractConnectedClient<T> CreateClient(TcpClient tcpClient);

        private readonly List<AbstractConnectedClient<T>> _connectedClients = new();
        private readonly ManualResetEvent _startListeningEvent = new(false);
        /// <summary>
        /// Starts signalled so that calling Stop before any Start does not wait for a loop that
        /// never ran.
        /// </summary>
        private readonly ManualResetEvent _stoppedListeningEvent = new(true);

        public int Port => _port;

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

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected TcpServer(string name, int port)
        {
            // The check accepts 1 through 65535, so 65536 and 0 are rejected.
            if (port <= 0 || port >= PacketSize)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1-65535");
            }

            _name = name;
            _buffer = new byte[PacketSize];
            _port = port;
        }

        ~TcpServer()
        {
            Dispose();
        }

        public void Start()
        {
            // Cleared first so a signal left from an earlier Start cannot release this wait before
            // the new listener is bound.
            _startListeningEvent.Reset();
            ExceptionHandlingTask.Run(ListenForClient);
            _startListeningEvent.WaitOrThrow(TimeSpan.FromSeconds(10));
        }

        public void Stop()
        {
            // Set before the listener is stopped so the accept exception that follows is treated
            // as shutdown and not logged.
            _stop = true;

            // Disconnect all the clients before stopping the Server
            lock (_connectedClients)
            {
                for (int i = _connectedClients.Count - 1; i >= 0; i--)
                {
                    _connectedClients[i].CleanUp();
                }
            }

            // Stopping the listener makes the pending AcceptTcpClientAsync throw, which lets the
            // loop see the stop flag and exit through its finally block.
            _tcpListener?.Stop();
            _stoppedListeningEvent.WaitOrThrow(TimeSpan.FromSeconds(10));
        }

        private async void ListenForClient()
        {
            try
            {
                _tcpListener = new TcpListener(IPAddress.Any, _port);
                // Work-around by setting IpTimeToLive to positive value
                _tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, 1);
                _tcpListener.Start();
                IsRunning = true;
                // The stopped event is reset before the start event is set, so a Stop that follows
                // Start returns only after the loop has really ended.
                _stoppedListeningEvent.Reset();
                // Cleared here, which overrides a stop flag left from an earlier Stop.
                _stop = false;
                _startListeningEvent.Set();
                while (!_stop)
                {
                    try
                    {
                        var tcpClient = await _tcpListener.AcceptTcpClientAsync();
                        // Set NoDelay so that small messages do not get buffered
                        tcpClient.NoDelay = true;
                        lock (_connectedClients)
                        {
                            var myself = this;
                            // The client is created and registered under the lock, so a broadcast
                            // never sees a half-added client.
                            var connectedClient = CreateClient(tcpClient);
                            _connectedClients.Add(connectedClient);
                            // Serve receives a callback that removes this client from the list,
                            // plus HandleRequest for incoming requests of type T.
                            connectedClient.Serve(_name, _port,
                                () => { myself.RemoveClient(connectedClient); }, HandleRequest);

                            // A count of one right after adding means the list went from empty to
                            // non-empty, so the hook fires once per such change.
                            if (_connectedClients.Count == 1)
                            {
                                OnFirstClientConnected();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (!_stop)
                        {
                            Logger.Warn($"{_name}:{_port} Exception caught from AcceptTcpClient:  {e.Message}");
                        }
                    }
                }
            }
            finally
            {
                // Runs on normal exit and on a failed bind. If binding fails, the start event is
                // never set and Start waits out its timeout.
                _tcpListener.Stop();
                _stoppedListeningEvent.Set();
                IsRunning = false;
            }
        }

        public virtual void OnFirstClientConnected()
        {
        }

        /// <summary>
        /// Monitor locks are re-entrant, so this can be called from a broadcast that already holds
        /// the list lock.
        /// </summary>
        private void RemoveClient(AbstractConnectedClient<T> connectedClient)
        {
            lock (_connectedClients)
            {
                connectedClient.CleanUp();
                _connectedClients.Remove(connectedClient);
            }
        }

        protected void SendData(string data, AbstractConnectedClient<T> connectedClient)
        {
            // Each text message is UTF-8 encoded with CRLF appended. For example, "ok" becomes the
            // four bytes o, k, CR, LF.
            SendData(Encoding.UTF8.GetBytes(data + LineEnding), connectedClient);
        }

        private void SendData(byte[] data, in AbstractConnectedClient<T> connectedClient)
        {
            try
            {
                // Locking the client keeps concurrent sends to one socket from interleaving.
                lock (connectedClient)
                {
                    connectedClient.Socket.Send(data, data.Length, SocketFlags.None);
                }
            }
            catch (Exception ex)
            {
                // An ObjectDisposedException means the socket was already closed, so only other
                // failures are logged. In both cases the client is dropped.
                if (ex is not ObjectDisposedException)
                {
                    Logger.Error(ex, $"{_name}:{_port} Error in SendData");
                }

                RemoveClient(connectedClient);
                connectedClient.CleanUp();
            }
        }

        public void BroadcastData(byte[] data)
        {
            lock (_connectedClients)
            {
                for (int i = _connectedClients.Count - 1; i >= 0; i--)
                {
                    SendData(data, _connectedClients[i]);
                }
            }
        }

        public void BroadcastData(string data)
        {
            lock (_connectedClients)
            {
                for (int i = _connectedClients.Count - 1; i >= 0; i--)
                {
                    SendData(data, _connectedClients[i]);
                }
            }
        }

        protected void BroadcastData(in byte[] header, DataBuffer data)
        {
            lock (_connectedClients)
            {
                for (int i = _connectedClients.Count - 1; i >= 0; i--)
                {
                    var client = _connectedClients[i];
                    try
                    {
                        if (client.UseMemoryMappedFile)
                        {
                            client.SendToMemoryMappedFile(header, data);
                        }
                        else
                        {
                            WriteDataToSocket(client.Socket, header, data);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Trace(e, $"{_name}:{_port} Error in BroadcastData with data buffer.");
                        RemoveClient(client);
                        client.CleanUp();
                    }
                }
            }
        }

        private void WriteDataToSocket(Socket socket, byte[] header, DataBuffer data)
        {
            Buffer.BlockCopy(header, 0, _buffer, 0, header.Length);
            // With a 16-byte header and 100000 data bytes, this gives capacity = min(100000,
            // 65520) = 65520, so the first send carries 65536 bytes.
            var capacity = Math.Min(data.DataSize, _buffer.Length - header.Length);
            Buffer.BlockCopy(data.Data, data.DataStart, _buffer, header.Length, capacity);
            socket.Send(_buffer, header.Length + capacity, SocketFlags.None);
            var sent = data.DataStart;
            // Continuing that example, cnt starts at 65520. The send size is min(100000, 131056) -
            // 65520 = 34480 bytes, taken from DataStart + 65520, and then cnt = 131056 ends the
            // loop.
            for (int cnt = capacity; cnt < data.DataSize; cnt += PacketSize)
            {
                var sendSize = Math.Min(data.DataSize, cnt + PacketSize) - cnt;
                socket.Send(data.Data, sent + cnt, sendSize, SocketFlags.None);
            }
        }

        protected void BroadcastData(byte[] header, List<BasePredictionLine> predictionLines)
        {
            lock (_connectedClients)
            {
                for (int i = _connectedClients.Count - 1; i >= 0; i--)
                {
                    var client = _connectedClients[i];
                    try
                    {
                        var socket = client.Socket;
                        // The header goes first, then each prediction line's transfer bytes in
                        // list order, so the receiver sees them back to back on one socket.
                        socket.Send(header, SocketFlags.None);

                        foreach (var pl in predictionLines)
                        {
                            var data = pl.GetDataForTransfer();
                            socket.Send(data, SocketFlags.None);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Trace(e, $"{_name}:{_port} Error in BroadcastData with dataList.");
                        RemoveClient(client);
                        client.CleanUp();
                    }
                }
            }
        }

        public virtual void HandleRequest(T request, AbstractConnectedClient<T> connectedClient)
        {
            // The default reply echoes the request's string form in quotes, CRLF-terminated by
            // SendData.
            SendData($"Client sent \"{request}\"", connectedClient);
        }

        public void Dispose()
        {
            // Stop is called first, and the finalizer is suppressed afterwards so the shutdown is
            // not repeated.
            Stop();
            GC.SuppressFinalize(this);
        }
    }
}
