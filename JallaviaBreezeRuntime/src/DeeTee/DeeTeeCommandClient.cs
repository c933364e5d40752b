/*
 * Sends command datagrams to a camera's command port and matches each reply to its request by the
 * command byte. A background ReplyListener reads framed datagrams from the same bound socket,
 * hands heartbeat packets to the caller's callback and parks every other reply in a map.
 * SendToServer holds a lock while it sends a packet, waits until the map holds a reply for that
 * command byte and removes it. The typed getters and setters build a CommandPacket and go through
 * SendToServer, and Stop cancels the listener before the socket is disposed.
 */
using Newtonsoft.Json;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Breeze.Runtime.DeeTee.Packet;
using Jallavia.Breeze.Runtime.DeeTee.ServerCamera;
using Jallavia.Hardware.Device.Util;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Jallavia.Breeze.Runtime.DeeTee;

public class DeeTeeCommandClient
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly UdpUser _udpClient;
    private readonly CancellationTokenSource _cts = new();
    private readonly ReplyListener _replyListener;

    /// <summary>
    /// Static, so one lock serializes commands across all client instances; with only one command
    /// in flight in the process, the reply map can be keyed on the command byte alone.
    /// </summary>
    private static readonly Lock MessageSendLock = new();

    public DeeTeeCommandClient(string hostIp, int commandPort, int sendPort, Action<HeartbeatPacket> heartBeatAction)
    {
        Logger.Debug($"Connecting to command server on {hostIp}, port {commandPort}");
        // Bound on all local addresses at commandPort; this one socket sends requests to
        // hostIp:sendPort and also receives the replies and heartbeats.
        _udpClient = new UdpUser(new IPEndPoint(IPAddress.Any, commandPort));
        _udpClient.Bind();
        _replyListener = new ReplyListener(_udpClient, heartBeatAction, _cts.Token);
        _hostIp = hostIp;
        _sendPort = sendPort;
    }


    public void Stop()
    {
        // Cancelling first lets the listener loop leave its pending receive, so the bounded wait
        // in Dispose can succeed before the socket it reads from is disposed.
        _cts.Cancel();
        _replyListener.Dispose();
        _udpClient.Dispose();
    }

    internal short GetValueShort(CommandPacket.CommandType commandType)
    {
        // Narrows the int reading to 16 bits, so only replies whose value fits a short come back
        // unchanged.
        return (short)GetValueInt(commandType);
    }

    internal int GetValueInt(CommandPacket.CommandType commandType)
    {
        var packetToSend = CommandPacket.Create(commandType);
        var reply = SendToServer(packetToSend);
        // The payload length picks the width: a 2-byte payload is read as a short, and any length
        // other than 1 or 2 is read as an int.
        return reply.DataPayload.Length switch
        {
            1 => reply.GetByte(),
            2 => reply.GetShort(),
            _ => reply.GetInt()
        };
    }

    internal string GetValueString(CommandPacket.CommandType commandType)
    {
        var packetToSend = CommandPacket.Create(commandType);
        var reply = SendToServer(packetToSend);
        return reply.GetString();
    }

    internal void SetValue(CommandPacket.CommandType commandType, int value)
    {
        var packetToSend = CommandPacket.Create(commandType, value);
        SendToServer(packetToSend);
    }

    internal void SetValue(CommandPacket.CommandType commandType, short value)
    {
        var packetToSend = CommandPacket.Create(commandType, value);
        SendToServer(packetToSend);
    }

    internal void SetValue(CommandPacket.CommandType commandType, byte value)
    {
        var packetToSend = CommandPacket.Create(commandType, value);
        SendToServer(packetToSend);
    }

    internal CommandPacket SendToServer(DeeTeePacket packetToSend)
    {
        byte commandId;
        using (MessageSendLock.EnterScope())
        {
            commandId = packetToSend.Command;
            Logger.Trace($"Sending command 0x{commandId:X} {string.Join(",", packetToSend.DataHeader.Select(x => x.ToString("X2")))} {string.Join(",", packetToSend.DataPayload.Select(x => x.ToString("X2")))} to server");
            var packet = packetToSend.ToBytes().AsSpan();
            // Removes any stale reply for this command before sending; doing it after Send could
            // discard the real reply if it arrived quickly, and skipping it could let an old reply
            // satisfy the wait below.
            _replyListener.GetResult(commandId);
            _udpClient.Send(packet, _hostIp, _sendPort);
            // Polls the reply map for up to 10 seconds and throws on timeout; a late reply left
            // in the map is discarded before the next send of that command.
            ThreadUtil.AwaitOrThrow(() => _replyListener.Contains(commandId), new Time.Seconds(10), $"Timeout waiting for command response 0x{commandId:x} ACK");
            var reply = _replyListener.GetResult(commandId);
            // A nonzero ErrorId becomes an exception, and the using scope still releases the lock.
            if (reply.ErrorId != 0) throw new ArgumentException($"Error for command 0x{reply.Command:X} ErrorId: 0x{reply.ErrorId:X}");
            return reply;
        }
    }

    private readonly string _hostIp;
    private readonly int _sendPort;


    private class ReplyListener : IDisposable
    {
        private readonly ConcurrentDictionary<byte, CommandPacket> _replyMap = new();
        private readonly Task _replayListenerTask;


        public ReplyListener(UdpClient udpClient, Action<HeartbeatPacket> heartBeatAction, CancellationToken token)
        {
            _replayListenerTask = ExceptionHandlingTask.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    var result = await DeeTeeCommandServer.GetNextCommand(udpClient, token);
                    if (result.Length > 0)
                    {
                        var packet = new CommandPacket(result);
                        if (packet.Command == 0xff)
                        {
                            heartBeatAction.Invoke(new HeartbeatPacket(result));
                        }
                        else
                        {
                            // Replies, error replies too, are stored for the waiting caller, which
                            // raises an error reply; TryAdd keeps the first reply if a duplicate
                            // arrives before it is taken.
                            _replyMap.TryAdd(packet.Command, packet);
                        }
                    }
                }
            }, token);
        }


        public bool Contains(byte headerTypeId)
        {
            return _replyMap.ContainsKey(headerTypeId);
        }

        public CommandPacket GetResult(byte id)
        {
            _replyMap.TryRemove(id, out var result);
            return result;
        }

        public void Dispose()
        {
            if (!_replayListenerTask.Wait(TimeSpan.FromSeconds(2))) Logger.Warn("ReplayListenerTask: Failed to wait for listener to complete");
        }
    }
}
