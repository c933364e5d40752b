/*
 * Runs the data-stream TCP server. Clients send line commands, and the server broadcasts binary
 * frames to them, each a header followed by data. HandleRequest picks out MmfStart and MmfStop to
 * switch a client between socket delivery and a memory-mapped file, then passes every request on
 * to the base server. The broadcast methods build headers for prediction lines, raw pixel lines or
 * stream events and hand them to BroadcastData. Frame broadcasts also report their timing to the
 * diagnostic out-logger when the constructor enabled it.
 */
using System.Text;
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Tcp;

public class DataStreamTcpServer : TcpServer<string>
{
    public enum ServerEvent
    {
        StreamStarted,
        EndOfStream
    }

    private readonly OutLogger? _outLogger;

    protected sealed override Logger Logger { get; } = LogManager.GetCurrentClassLogger();

    public DataStreamTcpServer(int port, bool useLogger = true)
        : base("DataStream", port, false, 20000)
    {
        // With useLogger false, _outLogger stays null and frame broadcasts skip timing reports.
        if (useLogger)
        {
            _outLogger = DiagnosticManager.GetInstance().OutLogger;
        }
    }

    protected override AbstractConnectedClient<string> CreateClient(IMovedDisposable<System.Net.Sockets.TcpClient> tcpClient)
    {
        return new ConnectedClient(tcpClient);
    }

    protected override void HandleRequest(string request, AbstractConnectedClient<string> connectedClient)
    {
        Logger.Debug("Got data stream command: " + request);
        try
        {
            var arguments = new CommandArgs(request, null);
            // A missing Command key throws and is swallowed below, so such requests still reach
            // the base handler.
            var command = arguments.GetValueOrThrowException("Command");

            if (command.Equals("MmfStart"))
            {
                // Backslashes become forward slashes, so a path sent as C:\data\frames is stored
                // as C:/data/frames.
                connectedClient.MemoryMappedFile = arguments.GetValueOrThrowException("Path").Replace("\\", "/");
            }
            else if (command.Equals("MmfStop"))
            {
                connectedClient.CloseMemoryMappedFile();
            }
        }
        catch
        {
            // ignored
        }

        // Runs for every request, whether it was an Mmf command, another command or one that
        // failed to parse.
        base.HandleRequest(request, connectedClient);
    }

    public void BroadcastPrediction(List<BasePredictionLine> predictionLines, PixelLineWithTimestamp pixelLine)
    {
        // With no clients, nothing is built, sent or timed.
        if (!HasClients)
            return;

        var (length, type) = BasePredictionLine.GetDataLengthAndStreamType(predictionLines);
        var timestampAcquired = PrecisionTime.UtcTicks;

        var headerBytes = Header.Create(type, pixelLine, length, timestampAcquired);
        BroadcastData(headerBytes, predictionLines);

        // timestampAcquired is taken before the header is built and the second tick count after
        // the send, so the logger receives both ends of the broadcast.
        _outLogger?.OnFrame(pixelLine, timestampAcquired, PrecisionTime.UtcTicks);
    }

    public void Broadcast(PixelLineWithTimestamp pixelLine, StreamType streamType)
    {
        if (!HasClients)
            return;

        var timestampAcquired = PrecisionTime.UtcTicks;
        var headerBytes = Header.Create(streamType, pixelLine, pixelLine.PixelData.DataSize, timestampAcquired);
        BroadcastData(headerBytes, pixelLine.PixelData);

        _outLogger?.OnFrame(pixelLine, timestampAcquired, PrecisionTime.UtcTicks);
    }

    public void BroadcastEvent(ServerEvent serverEvent)
    {
        if (!HasClients)
            return;

        var serverEventString = serverEvent.ToString().AsSpan();
        // One byte per character suffices for these ASCII enum names; EndOfStream gives 11 bytes
        // and a stringLength of 11.
        Span<byte> serverEventBytes = stackalloc byte[serverEventString.Length];
        var stringLength = Encoding.UTF8.GetBytes(serverEventString, serverEventBytes);
        var timestampAcquired = PrecisionTime.UtcTicks;
        // Events carry no pixel data, so a placeholder line with null data and the current time
        // fills the header's pixel-line argument.
        var pixelData = new PixelLineWithTimestamp(null, timestampAcquired, 0);
        var headerBytes = Header.Create(StreamType.Event, pixelData, stringLength, PrecisionTime.UtcTicks);

        BroadcastData(headerBytes, serverEventBytes, stringLength);
    }
}
