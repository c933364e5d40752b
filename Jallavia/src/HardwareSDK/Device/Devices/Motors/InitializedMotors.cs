/*
 * Dictionary of initialized motor drivers with string keys. It adds helpers for finding a driver
 * by runtime type name and for disposing all drivers.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jallavia.HardwareSDK.Device.Devices.Motors
{
    public class InitializedMotors : Dictionary<string, MotorDriver>
    {
        public List<MotorDriver> Motors => [.. Values];

        public MotorDriver FirstOrDefault()
        {
            return Motors.FirstOrDefault();
        }
        
        public string FindExistingInstance(string deviceName)
        {
            // Returns null when no type name matches, because the default pair has a null key.
            return this.FirstOrDefault(keyValuePair => keyValuePair.Value.GetType().Name == deviceName).Key;
        }
        
        public void Dispose()
        {
            foreach (var keyValuePair in this)
            {
                keyValuePair.Value.Dispose();
            }

            // Clear runs only after every driver has been disposed.
            Clear();
        }
    }
}
