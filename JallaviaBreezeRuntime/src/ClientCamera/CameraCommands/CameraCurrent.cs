/*
 * Builds a request asking for the current value of one named feature.
 */
namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

public class CameraCurrent : CameraRequest {
    public CameraCurrent(string feature) {
        Method = "cortex.current";
        Params.Add(feature);
    }
}
