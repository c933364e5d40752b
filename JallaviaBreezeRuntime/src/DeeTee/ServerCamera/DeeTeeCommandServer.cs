/*
 * Simulates a camera's command port on the loopback address. DoWork answers each request datagram,
 * setting ErrorId to Ok and sending the reply to the sender's endpoint. HandleRequest reads or
 * changes the shared Camera and switches streaming on the owning DeeTeeServerCamera.
 * GetNextCommand is a static framing filter that the client's reply listener also uses. Heartbeats
 * start only when StartHeartBeat is called, and Stop cancels the listener, waits for it, then
 * disposes the timer and the socket.
 */
using NLog;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Breeze.Runtime.DeeTee.Packet;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System.Net.Sockets;

namespace Jallavia.Breeze.Runtime.DeeTee.ServerCamera;

public class DeeTeeCommandServer
{
    private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly DeeTeeServerCamera _deeTeeServerCamera;
    private readonly UdpUser _udpUser;
    private readonly Camera _camera;
    private Timer? _timer;
    private readonly byte[] _heartBeatPacket;
    private Task? _commandListenerTask;
    private readonly CancellationTokenSource _cts = new();


    public DeeTeeCommandServer(DeeTeeServerCamera deeTeeServerCamera, int port, Camera camera)
    {
        _deeTeeServerCamera = deeTeeServerCamera;
        _udpUser = new UdpUser("127.0.0.1", port);
        _udpUser.Bind();
        _camera = camera;
        _heartBeatPacket = new HeartbeatPacket(24, 3.3f, 2.5f, 1.1f, 5, 6).ToBytes();
    }


    public void Stop()
    {
        _cts.Cancel();
        // The wait is capped at 5 seconds, so Stop can go on to dispose the socket while the loop
        // is still finishing.
        _commandListenerTask?.Wait(TimeSpan.FromSeconds(5));
        _timer?.Dispose();
        _udpUser.Dispose();
    }

    public void StartListeningForCommands()
    {
        _commandListenerTask = Task.Run(DoWork);
    }

    private async Task DoWork()
    {
        while (!_cts.IsCancellationRequested)
        {
            // A zero-timeout poll lets the loop recheck cancellation between datagrams instead of
            // sitting in a receive.
            if (_udpUser.Client.Poll(0, SelectMode.SelectRead))
            {
                UdpReceiveResult result;

                try
                {
                    result = await _udpUser.ReceiveAsync(_cts.Token);
                }
                catch (SocketException)
                {
                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, ex.Message);
                    // Other receive errors are logged and retried after a one-second pause, while
                    // socket errors and cancellation end the loop.
                    ThreadUtil.Sleep(new Time.Seconds(1));
                    continue;
                }
                var request = result.Buffer;
                var reply = HandleRequest(request);
                if (reply != null)
                {
                    reply.ErrorId = CommandPacket.ErrorType.Ok;
                    var responseBytes = reply.ToBytes();
                    try
                    {
                        await _udpUser.SendAsync(responseBytes, result.RemoteEndPoint, _cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }
    }

    public static async Task<byte[]> GetNextCommand(UdpClient client, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await client.ReceiveAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                break;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
                continue;
            }

            var response = result.Buffer;
            // Accepts only datagrams at least 4 bytes long that start with BC BC and end with FC
            // FC; any other datagram is dropped and the next one is read.
            if (response.Length >= 4 && response[0] == 0xBC && response[1] == 0xBC && response[^1] == 0xfc && response[^2] == 0xfc)
            {
                return response;
            }
        }

        // An empty array signals cancellation or a socket error, which is why callers check the
        // length.
        return [];
    }

    private CommandPacket HandleRequest(byte[] request)
    {
        var commandPacket = new CommandPacket(request);
        // Unknown byte values still cast to the enum and fall through to the default branch.
        var command = (CommandPacket.CommandType)commandPacket.Command;

        switch (command)
        {
            case CommandPacket.CommandType.IntegrationTime:
                // A request carrying data is a set and gets an empty acknowledgement; a request
                // without data is a query answered with the current value.
                if (!string.IsNullOrEmpty(commandPacket.Data))
                {
                    _camera.IntegrationTime = commandPacket.GetInt();
                    return CommandPacket.Create(command);
                }
                return CommandPacket.Create(command, (int)_camera.IntegrationTime);
            case CommandPacket.CommandType.ImageWidth:
                // The cast binds to ImageWidth alone, so the product is an int and the int
                // overload is used; a width of 1024 reports 2048.
                return CommandPacket.Create(command, (short)_camera.ImageWidth * 2);
            case CommandPacket.CommandType.PixelBinning:
                return CommandPacket.Create(command, (byte)_camera.BinningSpatial);
            case CommandPacket.CommandType.DataSize:
                return CommandPacket.Create(command, (byte)16);
            case CommandPacket.CommandType.HeartBeatInterval:
                return CommandPacket.Create(command);
            case CommandPacket.CommandType.ProductInformation:
                return CommandPacket.Create(command, "X-Scan");
            case CommandPacket.CommandType.Streaming:
                if (!string.IsNullOrEmpty(commandPacket.Data))
                {
                    // Only a value of 1 enables streaming; any other byte disables it.
                    var enableStreaming = commandPacket.GetByte() == 1;
                    _camera.Streaming = enableStreaming;
                    if (enableStreaming)
                    {
                        _deeTeeServerCamera.EnableStreaming();
                    }
                    else
                    {
                        _deeTeeServerCamera.DisableStreaming();
                    }
                    return CommandPacket.Create(command);
                }
                return CommandPacket.Create(command, (byte)(_camera.Streaming ? 1 : 0));
            default:
                // Unhandled commands still get a one-byte zero reply, so a waiting client gets an
                // answer rather than timing out.
                return CommandPacket.Create(command, (byte)0);
        }
    }

    internal void StartHeartBeat()
    {
        // create the timer and a callback for when the timer elapses
        _timer = new Timer(async _ =>
        {
            try
            {
                await _udpUser.SendAsync(_heartBeatPacket, "127.0.0.1", 3000);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)
        );
    }
}
