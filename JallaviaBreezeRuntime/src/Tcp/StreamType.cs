/*
 * Stream payload kinds numbered 1 to 4; zero matches no kind.
 */
namespace Jallavia.Breeze.Runtime.Tcp;


public enum StreamType { RawPixelLine = 1, PredictionLines = 2, RgbPixelLine = 3, Event = 4 }
