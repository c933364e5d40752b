using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.MultiCamera;

public abstract partial class MultiCamera
{
    /// <summary>
    /// The multi camera mode chosen for the camera with the given id; compared by value, so a new
    /// setting equal to the old one counts as unchanged.
    /// </summary>
    public sealed record MultiCameraSetting(MultiCameraMode Mode, int CameraId)
    {
        /// <summary>
        /// Case-insensitive; a missing or unknown mode gives None.
        /// </summary>
        public static MultiCameraSetting Parse(string? mode, int cameraId) =>
            new(mode.ToEnum(MultiCameraMode.None), cameraId);
    }
}
