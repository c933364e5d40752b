/*
 * Holds one accepted TCP connection for a server that handles requests of type T, and can also
 * push frames into a memory-mapped file instead of the socket. The constructor keeps the client
 * and its socket, which alone defines equality and hashing. Serve starts the subclass's
 * ServeClient loop on a named background task. CleanUp raises Stop so that loop ends, then closes
 * the connection and the memory-mapped file.
 */
using System.Net.Sockets;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tcp;

public abstract class AbstractConnectedClient<T>
{
    protected readonly TcpClient ConnectedTcpClient;

    /// <summary>
    /// Set by CleanUp; subclass serving loops check it to end.
    /// </summary>
    protected bool Stop;

    private MmfServer? _mmfServer;
    internal readonly Socket Socket;

    public string? MemoryMappedFile { get; internal set; }

    protected AbstractConnectedClient(IMovedDisposable<TcpClient> connectedTcpClient)
    {
        // A null from Adopt is rejected with a CodedException.
        ConnectedTcpClient = connectedTcpClient.Adopt() ?? throw new CodedException("ConnectedClient is null");
        Socket = ConnectedTcpClient.Client;
    }

    protected abstract void ServeClient(string name, int port, Action removeClient, Action<T, AbstractConnectedClient<T>> handleRequest);

    public virtual void CleanUp()
    {
        Stop = true;

        try
        {
            ConnectedTcpClient.Close();
            CloseMemoryMappedFile();
        }
        catch
        {
            // ignored
        }
    }

    protected bool HasDisconnected()
    {
        // Connected only reflects the last socket operation, so the socket is also polled for up
        // to one microsecond: read-ready with no bytes available means the peer closed the
        // connection.
        return !ConnectedTcpClient.Connected ||
               (ConnectedTcpClient.Client.Poll(1, SelectMode.SelectRead) &&
                Socket.Available == 0);
    }

    internal void Serve(string name, int port, Action removeClient, Action<T, AbstractConnectedClient<T>> handleRequest)
    {
        ExceptionHandlingTask.Run(() => ServeClient(name, port, removeClient, handleRequest), name + "Thread");
    }

    public bool UseMemoryMappedFile => MemoryMappedFile != null;

    public void SendToMemoryMappedFile(byte[] header, DataBuffer data)
    {
        // The writer is built on the first send, sized from that first header and payload; later
        // sends reuse it until CloseMemoryMappedFile clears it.
        _mmfServer ??= new MmfServer(MemoryMappedFile, header.Length, data.DataSize, 10, false);
        _mmfServer.Send(header, data);
    }

    public void CloseMemoryMappedFile()
    {
        MemoryMappedFile = null;
        _mmfServer?.Stop();
        _mmfServer = null;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not AbstractConnectedClient<T> connectedTcp)
            return false;

        // Two clients are equal when they wrap the same socket, matching GetHashCode below.
        return ReferenceEquals(this, connectedTcp) || Socket.Equals(connectedTcp.Socket);
    }

    public override int GetHashCode()
    {
        return Socket.GetHashCode();
    }
}
