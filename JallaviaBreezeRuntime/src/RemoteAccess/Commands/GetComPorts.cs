/*
 * Remote command that returns the names of the available serial ports joined with semicolons, for
 * example "COM1;COM3".
 */
using System.Linq;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Serial;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetComPorts : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var available = ComPort.GetAvailablePorts();
            return new CommandResult(string.Join(";", available.Select(p => p.Name)));
        }
    }
}
