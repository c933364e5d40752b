/*
 * Answers HAIP requests with stored or fixed values in place of a real device. HandleClient
 * decodes a 12-byte request and, depending on the command, first sends extra data, changes shared
 * state or starts streaming. It then echoes the header with two result words. The class's other
 * parts share _config, _deviceState, _streaming and _sendingTask with it. _deviceState keeps one
 * value per command, so a get reads the same entry a set writes.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Jallavia.Breeze.Runtime.Haip
{
    public partial class HaipServer
    {
        /// <summary>
        /// Answers one 12-byte request (sensor, get/set, command, p1, p2) the way HaipClient reads
        /// it: a reply or ack in the same layout, after the config or serial number where those
        /// are asked for. A stream start keeps the connection and sends frames until it ends.
        /// </summary>
        private void HandleClient(Socket handler, byte[] buffer)
        {
            // Any byte 1 other than m_GET counts as a set. Byte 3 is not read but is echoed in the
            // reply.
            var isGet = buffer[1] == (byte)HaipClient.Command.m_GET;
            var command = (HaipClient.Command)buffer[2];
            // BitConverter reads in machine byte order, which is little-endian on x86 and x64. p1
            // and p2 go back unchanged unless a case below replaces them.
            var p1 = BitConverter.ToUInt32(buffer, 4);
            var p2 = BitConverter.ToUInt32(buffer, 8);

            switch (command)
            {
                case HaipClient.Command.f_RECV_CONFIG:
                    var config = new byte[Marshal.SizeOf<HaipClient.CamConfig>()];
                    var pointer = Marshal.AllocHGlobal(config.Length);
                    try
                    {
                        // The struct is marshalled into fresh unmanaged memory and copied out as
                        // raw bytes. false is passed because that block holds no old structure to
                        // free. These bytes go out before the 12-byte reply.
                        Marshal.StructureToPtr(_config, pointer, false);
                        Marshal.Copy(pointer, config, 0, config.Length);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pointer);
                    }
                    handler.Send(config);
                    break;
                case HaipClient.Command.f_SERIALNR:
                    // The ASCII text is followed by zero padding up to 20 bytes.
                    var serial = new byte[20];
                    Encoding.ASCII.GetBytes("HAIP-SIM-0001").CopyTo(serial, 0);
                    handler.Send(serial);
                    break;
                case HaipClient.Command.f_STARTSTREAMING:
                    _streaming = true;
                    // The connection stays open for the stream until the client closes it.
                    _sendingTask = StartSendingData(handler);
                    // Wait blocks this handler until the sending task ends, and return skips the
                    // 12-byte reply.
                    _sendingTask.Wait();
                    return;
                case HaipClient.Command.f_STOPSTREAMING:
                    _streaming = false;
                    break;
                // Only a get is answered with the fixed 250 and 10. A set falls to default and is
                // stored only if _deviceState has the command.
                case HaipClient.Command.f_TEMPERATURE when isGet:
                    (p1, p2) = (250, 10);
                    break;
                case HaipClient.Command.f_PIXEL_FORMAT when isGet:
                    (p1, p2) = ((uint)HaipClient.PixelFormat.Mono10, 0);
                    break;
                case HaipClient.Command.f_GET_CURRENT_RESOLUTION:
                    // The mode index stored under GET_SELECTEDMODE selects from _config.Modes. The
                    // reply carries spectral bands in p1 and spatial pixels in p2.
                    var mode = _config.Modes[_deviceState[HaipClient.Command.GET_SELECTEDMODE]];
                    (p1, p2) = ((uint)mode.SpectralBands, (uint)mode.SpatialPixel);
                    break;
                default:
                    // A command with no state entry is echoed with the request's own p1 and p2. A
                    // set echoes the value it just stored.
                    if (_deviceState.ContainsKey(command))
                    {
                        if (isGet)
                        {
                            (p1, p2) = (_deviceState[command], 0);
                        }
                        else
                        {
                            _deviceState[command] = p1;
                        }
                    }
                    break;
            }

            var reply = new byte[12];
            // Example: a get on a state entry holding 5 replies with the first four request bytes,
            // then 5 at offset 4 and 0 at offset 8.
            Array.Copy(buffer, reply, 4);
            BitConverter.TryWriteBytes(reply.AsSpan(4), p1);
            BitConverter.TryWriteBytes(reply.AsSpan(8), p2);
            handler.Send(reply);
        }
    }
}
