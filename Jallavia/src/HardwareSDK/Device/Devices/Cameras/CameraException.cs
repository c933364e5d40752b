/*
 * Exception subclass that only passes a message to the base Exception.
 */
using System;

namespace Jallavia.HardwareSDK.Device.Devices.Cameras
{
    public class CameraException : Exception
    {
        public CameraException(string message) : base(message)
        {
        }
    }
}
