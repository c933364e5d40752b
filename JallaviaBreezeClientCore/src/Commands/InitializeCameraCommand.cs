using Newtonsoft.Json;

namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The arguments of an InitializeCamera request. Only members marked JsonProperty are sent,
    /// and values left null are left out, so the camera keeps its own default for them.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InitializeCameraCommand(string? deviceName = null)
    {
        [JsonProperty]
        public string? DeviceName { get; set; } = deviceName;

        [JsonProperty]
        public int CameraId { get; set; }

        [JsonProperty]
        public string? CameraType { get; set; }

        /// <summary>
        /// The multi-camera mode, read for camera 1.
        /// </summary>
        [JsonProperty]
        public string? CameraMode { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }
}
