/*
 * Builds a readable "Available devices: " line from the names of a set of device types, for
 * derived loaders to report.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Jallavia.Breeze.Runtime.Devices
{
    public abstract class DeviceLoader
    {
        protected static string ListAvailableDevices(IEnumerable<Type> deviceList)
        {
            return "Available devices: " + string.Join(", ", deviceList.Select(d => d.Name));
        }
    }
}
