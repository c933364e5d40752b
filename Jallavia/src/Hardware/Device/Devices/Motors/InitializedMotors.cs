using System.Collections.Generic;
using System.Linq;

namespace Jallavia.Hardware.Device.Devices.Motors
{
    /// <summary>
    /// Motor drivers for different properties. 
    /// They key is the property name, the value is the name of the motor driver.
    /// </summary>
    public class InitializedMotors : Dictionary<string, MotorDriver>
    {
        public List<MotorDriver> Motors => Values.ToList();

        public MotorDriver FirstOrDefault()
        {
            return Motors.FirstOrDefault();
        }

        /// <summary>
        /// Matches on the driver's runtime type name and returns the property key, or null when
        /// none matches.
        /// </summary>
        public string FindExistingInstance(string deviceName)
        {
            return this.FirstOrDefault(keyValuePair => keyValuePair.Value.GetType().Name == deviceName).Key;
        }

        /// <summary>
        /// Disposes every driver and then empties the map, so it is empty afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (var keyValuePair in this)
            {
                keyValuePair.Value.Dispose();
            }

            Clear();
        }
    }
}
