/*
 * Wraps a serial port name for listing and display; GetAvailablePorts builds one entry per name
 * the system reports, with IsAuto left false.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Jallavia.HardwareSDK.Device.Devices.Serial
{
    public class ComPort(string name = null)
    {
        public bool IsAuto { get; set; }
        public string Name { get; set; } = name;

        public static IList<ComPort> GetAvailablePorts()
        {
            return SerialPort.GetPortNames().Select(p => new ComPort
            {
                Name = p
            }).ToList();
        }

        public override string ToString()
        {
            // Returns null when the port was created without a name.
            return Name;
        }
    }
}
