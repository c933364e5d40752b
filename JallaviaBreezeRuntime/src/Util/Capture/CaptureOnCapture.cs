/*
 * Configures the shared pixel-line capture with a fixed batch size of 10 frames and thumbnails
 * switched off. All other arguments are passed through unchanged.
 */
using Jallavia.Breeze.Runtime.Workflows;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Breeze.Runtime.Util.Capture
{
    public class CaptureOnCapture : CapturePixelLine
    {
        public CaptureOnCapture(WorkflowHandler workflow, string rootFolder, ICamera camera, InitializedMotors motors, float fieldOfView) : 
            base(rootFolder, camera, motors, fieldOfView, workflow, 10, false)
        { }
    }
}
