/*
 * Assembles a simulated camera from a Camera and command-line arguments: it initializes the
 * camera, builds the command, stream and broadcast servers and starts them from the constructor.
 * The command server calls back into EnableStreaming and DisableStreaming, which start and stop
 * the stream server's capture.
 */
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Runtime.DeeTee.ServerCamera;

public class DeeTeeServerCamera : IDisposable
{
    public Camera Camera { get; }
    public readonly DeeTeeCommandServer CommandServer;
    public readonly DeeTeeStreamServer StreamServer;
    public readonly DeeTeeBroadcastServer BroadcastServer;
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public DeeTeeServerCamera(CommandArgs arguments, Camera camera)
    {
        Camera = camera;
        Camera.Initialize(arguments);
        Camera.ShowLogger = false;
        var packetSize = arguments.GetValueInt("PacketSize", DeeTeeStreamClient.JumboSize);
        var commandPort = arguments.GetValueInt("CommandPort", 3000);
        var broadCastPort = arguments.GetValueInt("BroadCastPort", 7000);
        var broadCastSendPort = arguments.GetValueInt("BroadCastSendPort", 7000);
        CommandServer = new DeeTeeCommandServer(this, commandPort, Camera);
        StreamServer = new DeeTeeStreamServer("127.0.0.1", 4001, Camera, OnError, packetSize);
        BroadcastServer = new DeeTeeBroadcastServer(broadCastPort, broadCastSendPort, CommandServer);
        Start();
    }

    private void Start()
    {
        // WaitAndBroadCast is async void and returns at its first await, so command listening
        // starts without waiting for a discovery datagram.
        BroadcastServer.WaitAndBroadCast();
        CommandServer.StartListeningForCommands();
    }

    public void Stop()
    {
        CommandServer.Stop();
        StreamServer.Stop();
        BroadcastServer.Dispose();
    }

    public void EnableStreaming()
    {
        StreamServer.StartCapturing();
    }

    public void DisableStreaming()
    {
        StreamServer.StopCapture();
    }

    public void Dispose()
    {
        Stop();
    }

    private void OnError(Exception ex)
    {
        _logger.Error(ex.Message);
    }
}
