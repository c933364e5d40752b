/*
 * Runs a TCP command server that answers JSON-RPC text requests for one camera by turning
 * "cortex.*" methods into reads and writes on the Camera and calls on ServerCameraRpc20.
 * HandleRequest decodes each request and sends get and current queries to GetCameraValue and
 * GetCameraCurrent. It applies set-style commands either to the camera or to fields kept here,
 * such as the preprocessing flag and the windowing rectangle. Parameter values arrive as bracketed
 * pairs that ParseValue slices apart. On dispose the server stops listening and then disposes both
 * the Rpc20 server and the camera, so it owns both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.BreezeDevice.Util;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.ClientCamera.ServerCamera;

public class ServerCameraCommandServer : TcpServer<string> {
    private bool _isDisposed;
    private readonly Camera _camera;
    private readonly int _packetSize;
    private readonly ServerCameraRpc20 _serverCameraRpc20;
    /// <summary>
    /// Last preprocessing setting sent by a client; it is only tracked and echoed back, never
    /// applied to the camera here.
    /// </summary>
    private bool _preProcessing;
    /// <summary>
    /// Windowing values are only stored here and reported back, divided by binning, in
    /// GetCameraValue; they are never passed to the camera. A height or width of -1 means unset and
    /// is reported as a default size.
    /// </summary>
    private int _windowingTop;
    private int _windowingHeight;
    private int _windowingLeft;
    private int _windowingWidth;
    /// <summary>
    /// Raw bracketed, comma-separated lists of allowed binnings; "cortex.get" returns them as they
    /// are, and "cortex.setCurrentIndex" picks an entry by position.
    /// </summary>
    private readonly string _validSpectralBinnings;
    private readonly string _validSpatialBinnings;

    public ServerCameraCommandServer(ServerCameraRpc20 serverCameraRpc20, int port, Camera camera, int packetSize,
        string validSpectralBinnings, string validSpatialBinnings) : base("ServerCameraRpc20", port, false, 1000000L) {
        Logger.Info($"Starting command server on port {port}");
        _camera = camera;
        _packetSize = packetSize;
        _serverCameraRpc20 = serverCameraRpc20;
        _validSpatialBinnings = validSpatialBinnings;
        _validSpectralBinnings = validSpectralBinnings;
        _windowingTop = 0;
        _windowingHeight = -1;
        _windowingLeft = 0;
        _windowingWidth = -1;
    }

    protected sealed override NLog.Logger Logger { get; } = NLog.LogManager.GetCurrentClassLogger();


    public void StartListeningForCommands() {
        Start();
    }

    protected override AbstractConnectedClient<string> CreateClient(IMovedDisposable<System.Net.Sockets.TcpClient> tcpClient) {
        return new ConnectedClient(tcpClient);
    }

    protected override void HandleRequest(string request, AbstractConnectedClient<string> connectedClient) {
        Logger.Trace($"Handle request {request} from {connectedClient}");
        // Params[0] holds the setting key, and for set-style methods Params[1] holds the value,
        // wrapped in the form ParseValue expects.
        CameraRequest cameraRequest = CameraRequest.FromJson(request);
        if (cameraRequest.Method.Equals("cortex.get")) {
            string command = cameraRequest.Params[0];
            SendReply(new CommandResult {
                Result = GetCameraValue(command),
                Id = cameraRequest.Id
            }, connectedClient);
            // Returning here stops the shared "true" reply at the end of the method from being
            // sent as a second answer to the same request.
            return;
        } else if (cameraRequest.Method.Equals("cortex.current")) {
            SendReply(new CommandResult {
                Result = GetCameraCurrent(cameraRequest.Params[0]),
                Id = cameraRequest.Id
            }, connectedClient);
            return;
        } else if (cameraRequest.Method.Equals("cortex.set") || cameraRequest.Method.Equals("cortex.command") ||
                   cameraRequest.Method.Equals("cortex.setCurrent")) {
            // Every set-style key ends with the shared "true" reply after this block, including
            // the keys ignored below and any unknown key.
            if (cameraRequest.Params[0].Equals("camera.framerate")) {
                _camera.FrameRate = ParseFloatValue(cameraRequest.Params[1]);
            } else if (cameraRequest.Params[0].Equals("camera.exposure")) {
                // Exposure is stored multiplied by 1000: a value of 2.5 becomes an IntegrationTime
                // of 2500, and GetCameraValue divides by 1000 when reporting it.
                float exposure = ParseFloatValue(cameraRequest.Params[1]) * 1000;
                _camera.IntegrationTime = exposure;
            } else if (cameraRequest.Params[0].Equals("camera.shutter.close")) {
                _camera.CloseShutter();
            } else if (cameraRequest.Params[0].Equals("camera.shutter.open")) {
                _camera.OpenShutter();
            } else if (cameraRequest.Params[0].Equals("output.stream.frames.udp")) {
                bool streaming = ParseBoolValue(cameraRequest.Params[1]);
                // Turning streaming on sets the camera flag before enabling the Rpc20 stream;
                // turning it off disables the stream first, so the two steps run in mirror order.
                if (streaming) {
                    _camera.Streaming = true;
                    _serverCameraRpc20.EnableStreaming();
                } else {
                    _serverCameraRpc20.DisableStreaming();
                    _camera.Streaming = false;
                }
            } else if (cameraRequest.Params[0].Equals("preprocessing.enabled")) {
                bool preProcessing = ParseBoolValue(cameraRequest.Params[1]);
                // The valueChanged notification goes only to the requesting client, only when the
                // flag actually changes, and before the "true" reply.
                if (preProcessing != _preProcessing) {
                    _preProcessing = preProcessing;
                    List<object> jsonParam = new() { "preprocessing.enabled", "1", preProcessing };
                    CameraMethod cameraMethod = new() { Method = "valueChanged", Jsonrpc = "2.0", Params = jsonParam };
                    SendMethod(cameraMethod, connectedClient);
                }
            } else if (cameraRequest.Params[0].Equals("preprocessing.batch.frames") ||
                       cameraRequest.Params[0].Equals("processing.batch.frames") ||
                       cameraRequest.Params[0].Equals("camera.temperature.update") ||
                       cameraRequest.Params[0].Equals("networking.performancemode.enable") ||
                       cameraRequest.Params[0].Equals("output.stream.frames.udp.resendthreshold")) {
            } else if (cameraRequest.Params[0].Equals("camera.memorymappedfile")) {
                _serverCameraRpc20.UseMemoryMappedFile(ParseValue(cameraRequest.Params[1]));
            } else if (cameraRequest.Params[0].Equals("camera.windowing.top")) {
                _windowingTop = ParseIntValue(cameraRequest.Params[1]);
            } else if (cameraRequest.Params[0].Equals("camera.windowing.height")) {
                _windowingHeight = ParseIntValue(cameraRequest.Params[1]);
            } else if (cameraRequest.Params[0].Equals("camera.windowing.left")) {
                _windowingLeft = ParseIntValue(cameraRequest.Params[1]);
            } else if (cameraRequest.Params[0].Equals("camera.windowing.width")) {
                _windowingWidth = ParseIntValue(cameraRequest.Params[1]);
            }
        } else if (cameraRequest.Method.Equals("cortex.setCurrentIndex")) {
            if (cameraRequest.Params[0].Equals("camera.binning.spatial")) {
                int value = ParseIntValue(cameraRequest.Params[1]);
                // Removing line breaks, brackets and spaces turns "[1, 2, 4]" into "1,2,4"; an
                // index of 1 then selects 2 as the spatial binning.
                string parsedString =
                    _validSpatialBinnings.Replace("\r\n", "").Replace("[", "").Replace("]", "").Replace(" ", "");
                _camera.BinningSpatial = int.Parse(parsedString.Split(',').GetValue(value).ToString());
            }

            if (cameraRequest.Params[0].Equals("camera.binning.spectral")) {
                int value = ParseIntValue(cameraRequest.Params[1]);
                string parsedString =
                    _validSpectralBinnings.Replace("\r\n", "").Replace("[", "").Replace("]", "").Replace(" ", "");
                _camera.BinningSpectral = int.Parse(parsedString.Split(',').GetValue(value).ToString());
            }
        }

        // Reached by set, command, setCurrent, setCurrentIndex and any unrecognised method, and
        // all of them are answered with "true".
        SendReply(new CommandResult {
            Result = "true",
            Id = cameraRequest.Id
        }, connectedClient);
    }

    /// <summary>
    /// Serves "cortex.current" with the state in use, whereas GetCameraValue reports the allowed
    /// options for binning and shutter. Keys that match nothing return "NA".
    /// </summary>
    private string GetCameraCurrent(string command) {
        if (command.Equals("camera.shutter.state")) {
            return _camera.Shutter ? "Open" : "Close";
        }

        if (command.Equals("camera.binning.spatial")) {
            return _camera.BinningSpatial.ToString();
        }

        if (command.Equals("camera.binning.spectral")) {
            return _camera.BinningSpectral.ToString();
        }


        return "NA";
    }

    private string GetCameraValue(string command) {
        if (command.Equals("camera.framerate") || command.Equals("camera.framerate.measured")) {
            return _camera.FrameRate.ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.image.width")) {
            return _camera.ImageWidth.ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.image.height")) {
            return _camera.ImageHeight.ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.data.maxnumber")) {
            return _camera.MaxSignal.ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.binning.spatial")) {
            return _validSpatialBinnings;
        }

        if (command.Equals("camera.binning.spectral")) {
            return _validSpectralBinnings;
        }

        if (command.Equals("camera.shutter.state")) {
            return "[\"Open\",\"Close\"]";
        }

        if (command.Equals("camera.temperature.stable")) {
            return bool.TrueString;
        }

        if (command.Equals("camera.isinitialized")) {
            return bool.TrueString;
        }

        if (command.Equals("camera.image.istestimage")) {
            return bool.FalseString;
        }

        if (command.Equals("preprocessing.batch.frames")) {
            return "1";
        }

        if (command.Equals("processing.batch.frames")) {
            return "1";
        }

        // This prefix match comes after the exact "camera.temperature.stable" check above, so that
        // key still answers True rather than a temperature.
        if (command.StartsWith("camera.temperature") || command.StartsWith("scb.temperature")) {
            return _camera.Temperature.ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.model")) {
            return _camera.GetCameraType;
        }

        if (command.Equals("serialnumber")) {
            return "12345";
        }

        if (command.Equals("camera.data.bitsperpixel")) {
            // DataSize is treated as bytes per pixel, so a DataSize of 2 reports 16 bits.
            return ((int)_camera.DataSize * 8).ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.data.bytesperpixel")) {
            return ((int)_camera.DataSize).ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.exposure")) {
            return (_camera.IntegrationTime / 1000).ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.wavelengthtable")) {
            // Turns a semicolon-separated list such as "400;401" into "[400,401]".
            return "[" + _camera.Wavelengths.Replace(";", ",") + "]";
        }

        if (command.Equals("networking.multicast.datagramsize")) {
            return _packetSize.ToString();
        }

        if (command.Equals("preprocessing.enabled")) {
            return _preProcessing.ToString();
        }

        if (command.Equals("camera.windowing.top")) {
            // The stored value is divided by the current binning and floored: a top of 10 with
            // spectral binning 4 reports 2.
            return (Math.Floor(((float)_windowingTop / _camera.BinningSpectral))).ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.windowing.height")) {
            // An unset height (-1) counts as 154 rows, so spectral binning 2 reports 77.
            return Math.Floor((_windowingHeight == -1 ? 154d : _windowingHeight) / _camera.BinningSpectral).ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.windowing.left")) {
            return (Math.Floor((double)((float)_windowingLeft / _camera.BinningSpatial))).ToString(CultureInfo.InvariantCulture);
        }

        if (command.Equals("camera.windowing.width")) {
            // An unset width counts as 640 columns, so spatial binning 2 reports 320; a stored
            // width of 101 with the same binning reports 50.
            return Math.Floor((_windowingWidth == -1 ? 640d : _windowingWidth) / _camera.BinningSpatial).ToString(CultureInfo.InvariantCulture);
        }

        return "NA";
    }

    private static float ParseFloatValue(string argStr) {
        return float.Parse(ParseValue(argStr), CultureInfo.InvariantCulture);
    }

    private static bool ParseBoolValue(string argStr) {
        return bool.Parse(ParseValue(argStr));
    }

    private static int ParseIntValue(string argStr) {
        return int.Parse(ParseValue(argStr));
    }

    /// <summary>
    /// Takes the text from two characters after the first comma up to the next ']': "[1, 25.5]"
    /// gives a start of 4 and an end of 8, returning "25.5". The skipped second character expects
    /// exactly one space after the comma.
    /// </summary>
    private static string ParseValue(string argStr) {
        int startIndex = argStr.IndexOf(',') + 2;
        int endIndex = argStr.IndexOf(']', startIndex);
        return argStr.Substring(startIndex, endIndex - startIndex);
    }

    /// <summary>
    /// Notifications and replies are both turned into JSON and written through SendData on the same
    /// client connection.
    /// </summary>
    private void SendMethod(CameraMethod cameraMethod, AbstractConnectedClient<string> connectedClient) {
        string json = cameraMethod.ToJson();
        SendData(json, connectedClient);
    }

    private void SendReply(CommandResult result, AbstractConnectedClient<string> connectedClient) {
        string json = result.ToJson();
        SendData(json, connectedClient);
    }

    protected override void Dispose(bool disposing) {
        if (!_isDisposed) {
            // Set first: disposing the Rpc20 server disposes this server again.
            _isDisposed = true;
            if (disposing) {
                try {
                    Stop();
                } catch (Exception e) {
                    // An exception from Stop goes to ConsoleUtil.ExitWithFatalException together
                    // with the class logger and this location label.
                    ConsoleUtil.ExitWithFatalException(Logger, e, "ServerCameraCommandServer.Dispose");
                }

                // The Rpc20 server and the camera are disposed only on explicit disposal, after
                // the listener has been stopped.
                _serverCameraRpc20.Dispose();
                _camera.Dispose();
            }
        }

        // Base disposal runs on every call, including repeat calls made after _isDisposed is
        // already set.
        base.Dispose(disposing);
    }
}
