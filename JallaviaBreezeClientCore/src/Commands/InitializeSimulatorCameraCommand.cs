using Newtonsoft.Json;

namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// Initializes a simulator camera that replays a recorded measurement.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InitializeSimulatorCameraCommand(string deviceName) : InitializeCameraCommand(deviceName)
    {
        [JsonProperty]
        public string? RawDataFilePath { get; set; }
    }
}
