/*
 * Sends camera commands as one-line JSON requests over a TCP connection and matches the numbered
 * replies that a background poller collects. SendToServer stamps each request with the next id
 * under a lock and writes it followed by CRLF. It then waits until ReplyListener has stored a
 * reply with that id and removes it. ReplyListener polls the same socket and splits the incoming
 * text into top-level JSON objects. Objects with an "id" property are filed by id, and other
 * objects go to the callback given to the constructor. The typed getters and setters build a
 * feature or current-value request and convert the reply text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.ClientCamera;

public class CommandClient : IDisposable
{
    /// <summary>
    /// Appended after every request and stripped from all received text, so the reply parser finds
    /// boundaries by braces rather than by line breaks.
    /// </summary>
    private const string LineEnding = "\r\n";

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Held for the whole send-and-wait in SendToServer, so only one request is on the wire at a
    /// time and ids are handed out in order.
    /// </summary>
    private static readonly Lock MessageIdLock = new();

    /// <summary>
    /// Incremented before use, so the first request gets id 1; a reply carrying id 0 is logged as a
    /// warning.
    /// </summary>
    private int _messageId;

    private bool _isDisposed;

    private readonly TcpClient _tcpClient;
    private readonly NetworkStream _stream;

    private readonly ReplyListener _replyListener;

    public CommandClient(string hostName, int commandPort, Action<CameraMethod> actionOnReply)
    {
        Logger.Debug($"Connecting to command server on {hostName}, port {commandPort}");
        // Create a TCP client
        _tcpClient = new TcpClient(hostName, commandPort)
        {
            NoDelay = true
        };
        // Get the network stream associated with the TCP client
        _stream = _tcpClient.GetStream();
        // Limits a blocking read on the stream to 250 ms; the listener only reads while the stream
        // reports data available.
        _stream.ReadTimeout = 250;
        // Starts the background poller at once, so replies and unsolicited messages are collected
        // from here until Dispose.
        _replyListener = new ReplyListener(_tcpClient, actionOnReply);
    }

    public void EnableStreaming()
    {
        // Each call waits for its reply before the next is sent, so UDP frame output is switched
        // on only after the three transport settings have been answered.
        SendToServer(new CameraFeature("networking.multicast.datagramsize", 8972f));
        SendToServer(new CameraFeature("networking.performancemode.enable", true));
        SendToServer(new CameraFeature("output.stream.frames.udp.resendthreshold", 1f));
        SendToServer(new CameraFeature("output.stream.frames.udp", true));
    }

    public void DisableStreaming()
    {
        SendToServer(new CameraFeature("output.stream.frames.udp", false));
    }

    public void UseMemoryMappedFile(string file)
    {
        SendToServer(new CameraFeature("camera.memorymappedfile", file));
    }

    internal int GetValueInt(string propertyName)
    {
        return Api.Util.RtDataFormat.ToNumberInt(GetIndexValue(propertyName));
    }

    internal float GetTemperature(string temperature)
    {
        // A missing reply value yields 0 rather than an exception; otherwise the value's text is
        // converted by RtDataFormat.
        object? temperatureValue = SendToServer(new CameraFeature(temperature)).Result;
        if (temperatureValue == null)
            return 0f;
        return Api.Util.RtDataFormat.ToNumberFloat(temperatureValue.ToString());
    }


    internal float GetValue(string propertyName)
    {
        return Api.Util.RtDataFormat.ToNumberFloat(GetIndexValue(propertyName));
    }

    internal bool GetValueBool(string propertyName)
    {
        // bool.Parse accepts only "true" or "false" (any case, surrounding whitespace allowed), so
        // the empty string GetIndexValue returns for a missing value throws FormatException.
        return bool.Parse(GetIndexValue(propertyName));
    }

    /// <summary>
    ///     Always returns string
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    internal string GetCurrentValue(string propertyName)
    {
        object? value = SendToServer(new CameraCurrent(propertyName)).Result;
        if (value != null)
            return value.ToString()!;
        return "";
    }

    internal void SetCurrentValue(string propertyName, string value)
    {
        SendToServer(new CameraSetCurrent(propertyName, value));
    }

    /// <summary>
    ///     Always returns string
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    internal string GetIndexValue(string propertyName)
    {
        object? value = SendToServer(new CameraFeature(propertyName)).Result;
        if (value != null)
            return value.ToString()!;
        return "";
    }

    internal void SetValue(string propertyName, float value)
    {
        SendToServer(new CameraFeature(propertyName, value));
    }

    internal void SetValue(string propertyName, string value)
    {
        SendToServer(new CameraFeature(propertyName, value));
    }

    internal void SetCurrentIndex(string propertyName, string value)
    {
        SendToServer(new CameraSetCurrentIndex(propertyName, value));
    }

    internal CommandResult SendToServer(CameraRequest cameraRequest)
    {
        using (MessageIdLock.EnterScope())
        {
            // Pre-incremented under the lock, so concurrent callers never share an id, and this is
            // the id the byte-level SendToServer waits for.
            cameraRequest.Id = ++_messageId;
            Logger.Trace($"Sending command {Serialize2.ToJson(cameraRequest)} to server");
            // Convert the command string to bytes
            var data = Encoding.ASCII.GetBytes(Serialize2.ToJson(cameraRequest));
            var cameraResult = SendToServer(data, cameraRequest.Id);
            Logger.Trace($"Received command result {cameraResult.Result} from server");
            if (cameraResult.Id == 0)
                Logger.Warn("Received command result id 0");
            return cameraResult;
        }
    }

    private CommandResult SendToServer(byte[] data, int id)
    {
        _stream.Write(data, 0, data.Length);
        //Add the end line
        _stream.Write(Encoding.ASCII.GetBytes(LineEnding), 0, LineEnding.Length);
        _stream.Flush();

        // Wait for the id to exist and return the result
        ThreadUtil.AwaitOrThrow(() => _replyListener.Contains(id), new Time.Seconds(10),
            $"Timeout waiting for command response {id}");
        // The wait above polls the listener for this id for up to 10 seconds; Pull then removes
        // the reply so answered ids do not pile up in the map.
        return _replyListener.Pull(id);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                // Stops the poll loop and waits for it before the client is disposed, so the loop
                // is no longer reading when the socket closes.
                _replyListener.Close();
                _tcpClient.Dispose();
            }

            _isDisposed = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// Background reader for the command socket: one task repeats HandleResponse, sleeping 100 ms
    /// after a poll that read nothing, and keeps results keyed by id until SendToServer pulls them.
    /// </summary>
    private class ReplyListener
    {
        private readonly NetworkStream _stream;

        /// <summary>
        /// Keyed by reply id; TryAdd keeps the first reply when an id arrives twice.
        /// </summary>
        private readonly ConcurrentDictionary<long, CommandResult> _replyMap = new();

        /// <summary>
        /// Reusable read buffer sized to the socket's receive buffer; one poll may fill it several
        /// times.
        /// </summary>
        private readonly byte[] _response;

        private Task _handleResponseTask;
        private Action<CameraMethod> Action { get; }
        private bool _running = true;

        // Text of an object that has not been received completely yet.
        private string _pending = "";


        public ReplyListener(TcpClient tcpClient, Action<CameraMethod> action)
        {
            Action = action;
            _stream = tcpClient.GetStream();
            _response = new byte[tcpClient.ReceiveBufferSize];
            _handleResponseTask = ExceptionHandlingTask.Run(() =>
            {
                while (_running)
                {
                    if (!HandleResponse())
                        Thread.Sleep(100);
                }
            }, null);
        }

        private bool HandleResponse()
        {
            var response = ReadResponseFromStream();
            // A reply is split into complete top-level JSON objects; an unfinished object is kept
            // and joined with the text of the next poll.
            var lines = SplitObjects(_pending + response, out _pending);
            foreach (var line in lines)
            {
                if (line.Length <= 0)
                    continue;
                var nextLine = line;
                Logger.Trace("Received response: " + nextLine);
                try
                {
                    // A piece with a top-level "id" property is parsed as a command result.
                    if (HasIdProperty(nextLine))
                    {
                        var result = CommandResult.FromJson(nextLine);
                        _replyMap.TryAdd(result.Id, result);
                    }
                    else
                    {
                        // Objects without an id are treated as unsolicited camera messages and
                        // passed to the constructor's callback on the listener's thread.
                        var json = CameraMethod.FromJson(nextLine);
                        Action(json);
                    }
                }
                catch (Exception e)
                {
                    // Invalid JSON, a root that is not an object (EnumerateObject throws) or an
                    // exception from the callback all land here and drop only this piece.
                    Logger.Warn($"Cannot parse response line {nextLine}, cause {e.Message}");
                }
            }

            // Only an empty read makes the loop sleep; a read that left a partial object still
            // counts as data, so the next poll follows at once.
            return response.Length > 0;
        }

        private static bool HasIdProperty(string text)
        {
            // Only root-level property names count, compared case-insensitively, so a nested "id"
            // does not make a piece a command result.
            using var document = JsonDocument.Parse(text);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "id", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Scans character by character, counting brace depth outside strings; each time depth
        /// returns to 0, the text from the opening brace is added as one object. Text between
        /// objects is dropped, and an object still open at the end is returned in rest. Example:
        /// {"id":1,"s":"}"}{"a": gives the object {"id":1,"s":"}"} and rest {"a":, because the
        /// brace inside the string is ignored.
        /// </summary>
        private static List<string> SplitObjects(string text, out string rest)
        {
            var objects = new List<string>();
            int depth = 0, start = -1;
            bool inString = false, escaped = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                    continue;
                }

                // A quote starts a string only inside an object; escapes are tracked so \" does
                // not end it.
                if (c == '"' && depth > 0) inString = true;
                else if (c == '{') { if (depth++ == 0) start = i; }
                else if (c == '}' && depth > 0 && --depth == 0)
                {
                    objects.Add(text.Substring(start, i - start + 1));
                    start = -1;
                }
            }

            // start is still set only when an object was opened and never closed.
            rest = start >= 0 ? text.Substring(start) : "";
            return objects;
        }

        private string ReadResponseFromStream()
        {
            // This will contain the complete response
            using var memoryStream = new MemoryStream();
            // Drains whatever is available now without blocking; an empty result means nothing was
            // waiting.
            while (_stream.DataAvailable)
            {
                var read = _stream.Read(_response, 0, _response.Length);
                if (read <= 0)
                    break;
                memoryStream.Write(_response, 0, read);
            }

            return Encoding.ASCII
                .GetString(memoryStream.ToArray(), 0, (int)memoryStream.Length)
                .Replace(LineEnding, ""); // Remove the line ending
        }

        public void Close()
        {
            _running = false;
            // Blocks until the current poll ends, including any 100 ms sleep.
            _handleResponseTask.Wait();
        }

        public bool Contains(int id)
        {
            return _replyMap.ContainsKey(id);
        }

        /// <summary>
        /// Returns null when the id is absent; SendToServer calls it only after Contains reported
        /// the id.
        /// </summary>
        public CommandResult? Pull(int id)
        {
            _replyMap.TryRemove(id, out var result);
            return result;
        }
    }
}
