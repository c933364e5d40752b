/*
 * Wraps one command string as the only parameter of a command request.
 */
namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

public class CameraCommand : CameraRequest {
    public CameraCommand() { }
    public CameraCommand(string command) {
        Method = "cortex.command";
        Params.Add(command);
    }
}
