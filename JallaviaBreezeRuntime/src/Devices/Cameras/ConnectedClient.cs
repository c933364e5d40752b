/*
 * Serves one TCP connection by reading UTF-8 text lines in a loop and handing each non-empty line,
 * with this client, to the request handler. The loop ends when Stop is set, when HasDisconnected
 * reports a lost peer, or when reading throws; the last two call removeClient before leaving.
 */
using System.Net.Sockets;
using System.Text;
using NLog;

namespace Jallavia.Breeze.Runtime.Devices.Cameras;

public class ConnectedClient : AbstractConnectedClient<string>
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly StreamReader _streamReader;

    public ConnectedClient(TcpClient connectedTcpClient)
        : base(connectedTcpClient)
    {
        _streamReader = new StreamReader(connectedTcpClient.GetStream(), Encoding.UTF8);
    }

    protected override void ServeClient(string name, int port, Action removeClient, Action<string, AbstractConnectedClient<string>> handleRequest)
    {
        while (!Stop)
        {
            string data;
            try
            {
                if (HasDisconnected())
                {
                    Logger.Trace($"{name}:{port} Client has disconnected.");
                    removeClient();
                    break;
                }

                // ReadLine blocks until a full line arrives, so each request is one line without
                // its terminator.
                data = _streamReader.ReadLine();
            }
            catch (Exception exception)
            {
                Logger.Trace(exception, $"{name}:{port} Error in ServeClient");
                removeClient();
                break;
            }

            // A null or empty read is skipped, and the loop then checks for disconnect again.
            if (!string.IsNullOrEmpty(data))
                handleRequest(data, this);
        }
    }

    /// <summary>
    /// Base cleanup runs first; a failure while closing the reader is ignored.
    /// </summary>
    public override void CleanUp()
    {
        base.CleanUp();
        try
        {
            _streamReader.Close();
        }
        catch
        {
            //ignored
        }
    }
}
