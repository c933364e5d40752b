/*
 * Wraps a serial port name with an auto flag; GetAvailablePorts turns the system's port names into
 * entries with IsAuto false, and ToString shows the name.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Jallavia.Hardware.Device.Devices.Serial
{
    public class ComPort
    {
        public ComPort(string name = null)
        {
            Name = name;
        }

        public bool IsAuto { get; set; }

        public string Name { get; set; }

        public static IList<ComPort> GetAvailablePorts()
        {
            return SerialPort.GetPortNames().Select(p => new ComPort { Name = p }).ToList();
        }

        public override string ToString() => this.Name;
    }
}
