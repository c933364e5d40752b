/*
 * Serves a Camera over the network. The constructor initializes the camera, creates a command
 * server and a stream server on randomly chosen ports, and starts a background loop that
 * broadcasts a discovery message once a second. It then starts listening for commands. The
 * discovery message advertises the stream group and port and the RPC address and command port.
 * Streaming is switched on and off separately through the stream server, and Stop ends the
 * broadcast loop by setting a flag before waiting for it.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.ClientCamera.ServerCamera;

public class ServerCameraRpc20 : IDisposable {
    private readonly ServerCameraCommandServer _commandServer;
    private readonly ServerCameraStream _streamServer;
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private UdpServer? _udpServer;
    private readonly int _commandPort;
    private readonly int _streamPort;
    private readonly string _multicastAddress;
    private bool _stop;
    private Task? _broadcastTask;

    public ServerCameraRpc20(CommandArgs arguments, Camera camera, string validSpectralBinnings, string validSpatialBinnings,
        string localIpAddress = "127.0.0.1", string discoverySendIpAddress = "127.0.0.1") {
        Camera = camera;
        Camera.Initialize(arguments);
        Camera.ShowLogger = false;
        int packetSize = arguments.GetValueInt("PacketSize", StreamClient.JumboSize);
        Random random = new();
        // Random.Next excludes its upper bound, so commands get 9000–9499 and the stream gets
        // 9501–9999. The ranges never overlap, and the ports are drawn again on every
        // construction.
        _commandPort = random.Next(9000, 9500);
        _streamPort = random.Next(9501, 10000);
        _commandServer = new ServerCameraCommandServer(this, _commandPort, Camera, packetSize, validSpectralBinnings, validSpatialBinnings);
        // The group the stream goes to; MulticastAddress=127.0.0.1 keeps it on this machine.
        _multicastAddress = arguments.GetValue("MulticastAddress", UdpBase.MultiCastAddress.ToString());
        _streamServer = new ServerCameraStream(_streamPort, _multicastAddress, Camera, OnError, packetSize);
        // Discovery starts only after both ports and the multicast address are set, because the
        // message reads all three fields.
        StartBroadcastDiscoveryMessage(arguments.GetValue("CameraName", "FileReader"), IPAddress.Parse(localIpAddress),
            IPAddress.Parse(discoverySendIpAddress));
        Start();
    }

    private void StartBroadcastDiscoveryMessage(string cameraName, IPAddress localIpAddress, IPAddress discoverySendIpAddress) {
        _broadcastTask = ExceptionHandlingTask.Run(() => {
            _udpServer = UdpServer.Discovery(discoverySendIpAddress);
            DiscoveryMessage message = CreateDiscoveryMessage(cameraName, localIpAddress);
            byte[] data = Encoding.UTF8.GetBytes(message.ToJson());
            _logger.Info($"Broadcasting discovery on {_udpServer.EndPoint}");
            // _stop is checked once per second, so the loop can take about a second to notice
            // Stop.
            while (!_stop) {
                _udpServer.BroadcastData(data);
                Thread.Sleep(1000);
            }

            _logger.Info("Broadcasting discovery complete");
        }, null);
    }

    private DiscoveryMessage CreateDiscoveryMessage(string cameraName, IPAddress localIpAddress) {
        return new DiscoveryMessage {
            Id = 123456,
            Msgtype = "Identity",
            Version = 0.1,
            Publisher = "Jallavia company",
            System = new SystemClass {
                Name = cameraName,
                Type = "cortex"
            },
            Diagnostics = new Diagnostics {
                CameraStatus = new CameraStatus {
                    Isalive = true
                },
                Grabber = new CameraStatus {
                    Isalive = false
                },
                Scanner = new CameraStatus {
                    Isalive = false
                }
            },
            Services = new Services {
                Multicast = new Multicast {
                    Address = _multicastAddress,
                    Port = _streamPort
                },
                Rpc = new AddressInfo {
                    Addresses = new[] { localIpAddress.ToString() },
                    Port = _commandPort
                }
            }
        };
    }

    public Camera Camera { get; }

    private void Start() {
        _commandServer.StartListeningForCommands();
    }

    public void Stop() {
        _stop = true;
        _commandServer.Stop();
        _streamServer.Stop();
        // Never null here, since the constructor always starts the broadcast task. A timeout is
        // only logged; the loop is not aborted.
        if (!_broadcastTask!.Wait(TimeSpan.FromSeconds(1.5))) {
            _logger.Warn("Failed to stop broadcast discovery");
        }
    }

    public void EnableStreaming() {
        _streamServer.StartCapturing();
    }

    public void DisableStreaming() {
        _streamServer.StopCapture();
    }

    public void UseMemoryMappedFile(string file) {
        _streamServer.UseMemoryMappedFile(file);
    }

    /// <summary>
    /// Stop runs first so the broadcast loop is told to finish before its socket is disposed.
    /// </summary>
    public void Dispose() {
        Stop();
        _udpServer?.Dispose();
        _commandServer.Dispose();
        _streamServer.Dispose();
        _logger.Debug("Disposed");
    }

    private void OnError(Exception ex) {
        _logger.Error(ex.Message);
    }
}
