/*
 * Serves one client over a line-based text protocol: each line read from the TCP stream is passed
 * as a request to the server's handler, together with this client. The loop runs until Stop is
 * raised, the peer disconnects or the stream throws an IOException, then cleans up and asks the
 * server to remove it.
 */
using System.Net.Sockets;
using System.Text;
using NLog;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;

namespace Jallavia.Breeze.Runtime.Tcp;

public sealed class ConnectedClient : AbstractConnectedClient<string>, IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly StreamReader _streamReader;

    public ConnectedClient(IMovedDisposable<TcpClient> connectedTcpClient)
        : base(connectedTcpClient)
    {
        var networkStream = ConnectedTcpClient.GetStream();
        // leaveOpen is true, so disposing the reader leaves the network stream to be closed with
        // the TCP client; bufferSize -1 selects the default buffer size.
        _streamReader = new StreamReader(networkStream, Encoding.UTF8, true, -1, true);
    }

    protected override async void ServeClient(string name, int port, Action removeClient, Action<string, AbstractConnectedClient<string>> handleRequest)
    {
        while (!Stop)
        {
            try
            {
                var getDataTask = _streamReader.ReadLineAsync().ConfigureAwait(false);
               
                var data = await getDataTask;
                // Checked after every read, so a line that arrives after CleanUp or together with
                // a disconnect is dropped.
                if (Stop || HasDisconnected())
                {
                    break;
                }

                // Blank lines and a null read result are skipped without calling the handler.
                if (string.IsNullOrEmpty(data))
                    continue;

                handleRequest.Invoke(data, this);
            }
            catch (IOException e)
            {
                // Stream errors end the loop; other exceptions, including those thrown by the
                // handler, are logged and reading continues.
                Logger.Error(e);
                break;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        // The client is closed before the server is told to drop it.
        CleanUp();
        removeClient();
    }

    public override void CleanUp()
    {
        base.CleanUp();

        _streamReader.Dispose();
    }

    public void Dispose()
    {
        CleanUp();
    }
}
