/*
 * Numbered kinds of data stream: raw, prediction and RGB lines, and events.
 */
namespace Jallavia.Breeze.Runtime.Devices.Cameras
{
    public enum StreamType
    {
        RawPixelLine = 1,
        PredictionLines = 2,
        RgbPixelLine = 3,
        Event = 4
    }
}
