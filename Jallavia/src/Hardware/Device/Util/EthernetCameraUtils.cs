/*
 * Checks the network adapter a camera is reached through for settings that can lower the frame
 * rate or cause grab timeouts, and reports each finding as a "Title=message" string. An adapter
 * given by IP address, as an IPAddress or packed into a long, is first mapped to its NIC id. The
 * id-based overload then runs the checks: MTU below 9000 on every platform, and on Windows only, a
 * receive buffer count below 1000 and, when a driver is named, whether its vendor binding is
 * enabled. The Windows checks run NetAdapter cmdlets through an in-process PowerShell. An address
 * or id with no matching adapter gives an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.PowerShell;
using NLog;

namespace Jallavia.Hardware.Device.Util
{
    public static class EthernetCameraUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Ids and Default are aliases with the same values as IDS and None.
        /// </summary>
        public enum Driver
        {
            Photonfocus,
            IDS,
            Vimba,
            Basler,
            None,
            EVINCE,
            HaipNative,
            Unknown,
            Ids = IDS,
            Default = None
        }

        private static IPAddress LongToIpAddress(long? ipAddressLong)
        {
            if (!ipAddressLong.HasValue) return null;
            var byteIpAddress = new byte[4];
            // The bytes are taken most significant first and then reversed, so the low byte
            // becomes the first octet: 0x0100A8C0 gives 192.168.0.1.
            byteIpAddress[0] = (byte)(ipAddressLong >> 24);
            byteIpAddress[1] = (byte)(ipAddressLong >> 16);
            byteIpAddress[2] = (byte)(ipAddressLong >> 8);
            byteIpAddress[3] = (byte)ipAddressLong;

            return new IPAddress(byteIpAddress.Reverse().ToArray());
        }

        /// <summary>
        /// Returns a list of warnings regarding the specified network adapter, identified by it's IP address. Returns an empty array if the IP address don't map with any network adapter.
        /// </summary>
        /// <param name="ipAddressAsLong">4 byte of the IP address as a long</param>
        /// <param name="driverToCheckFor">All my be specific driver must be installed</param>
        /// <returns></returns>
        public static IEnumerable<string> GetEthernetWarnings(long? ipAddressAsLong, Driver driverToCheckFor = Driver.None)
        {
            return GetEthernetWarnings(LongToIpAddress(ipAddressAsLong), driverToCheckFor);
        }

        /// <summary>
        /// Returns a list of warnings regarding the specified network adapter, identified by it's IP address. Returns an empty array if the IP address don't map with any network adapter.
        /// </summary>
        /// <param name="ipAddress">The IP address of the network adapter</param>
        /// <param name="driverToCheckFor">All my be specific driver must be installed</param>
        /// <returns></returns>
        public static IEnumerable<string> GetEthernetWarnings(IPAddress ipAddress, Driver driverToCheckFor = Driver.None)
        {
            if (ipAddress == null) return Array.Empty<string>();

            // Only the first adapter that carries the address is checked, because the loop body
            // returns at once.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.GetIPProperties().UnicastAddresses.Any(ipInfo => ipInfo.Address.Equals(ipAddress))))
            {
                return GetEthernetWarnings(nic.Id, driverToCheckFor);
            }

            return Array.Empty<string>();
        }

        public static int GetMtuForNic(string nicId)
        {
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic => nic.Id == nicId);
            if (networkInterface != null)
            {
                return networkInterface.GetIPProperties().GetIPv4Properties().Mtu;
            }

            // An unknown id is logged, and a fixed MTU is returned instead of failing.
            Logger.Warn("Failed to locate NIC ID: " + nicId);
            return 1514;
        }
        
        public static IEnumerable<string> GetEthernetWarnings(string nicId, Driver driverToCheckFor = Driver.None)
        {
            var list = new List<string>();
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic => nic.Id == nicId);
            if (networkInterface == null)
            {
                Logger.Warn("Failed to locate NIC ID: " + nicId);
                return Array.Empty<string>();
            }

            // The MTU is read from the adapter's IPv4 properties.
            if (networkInterface.GetIPProperties().GetIPv4Properties().Mtu < 9000)
            {
                list.Add("Jumbo Frames=MTU less than 9000. Can result in lower max frame rate");
            }

            // The remaining checks need the Windows NetAdapter cmdlets, so other platforms get
            // only the MTU result.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return list;
            }

            // The cmdlets below select adapters by this name, not by the NIC id used above.
            var nicName = networkInterface.Name;
            var receiveBufferSize = GetReceiveBufferSizeOnWindows(nicName);
            if (receiveBufferSize < 1000)
            {
                // GetReceiveBufferSizeOnWindows returns 0 for a missing or unparseable property,
                // so that case gets its own message.
                if (receiveBufferSize == 0) list.Add("Receive Buffer=Is not set on NIC. Can result in lower max frame rate ");
                else list.Add("Receive Buffer=Less than 1000. Can result in lower max frame rate");
            }

            // Drivers other than Photonfocus, IDS and Basler still run the binding query but match
            // no case, so they add no warning.
            if (driverToCheckFor != Driver.None && !IsDriverInstalledOnWindows(nicName, driverToCheckFor))
            {
                switch (driverToCheckFor)
                {
                    case Driver.Photonfocus:
                        list.Add("Photonfocus Driver=No Photonfocus GigE Vision Filter Driver found on NIC. Can result in grab frame timeouts");
                        break;
                    case Driver.IDS:
                        list.Add("IDS Driver=No GEV Transport Layer Driver found on NIC. Can result in grab frame timeouts");
                        break;
                    case Driver.Basler:
                        list.Add("Basler Driver=No Basler pylon GigE Vision Driver found on NIC. Can result in grab frame timeouts");
                        break;
                }
            }

            return list;
        }

        /// <summary>
        /// Imports the NetAdapter module in a fresh runspace whose execution policy is
        /// Unrestricted. It then reads the *ReceiveBuffers advanced property of the named adapter
        /// and closes the runspace.
        /// </summary>
        private static int GetReceiveBufferSizeOnWindows(string nicName)
        {
            var iss = InitialSessionState.CreateDefault();
            iss.ExecutionPolicy = ExecutionPolicy.Unrestricted;

            using var runspace = RunspaceFactory.CreateRunspace(iss);
            runspace.Open();
            using var ps = System.Management.Automation.PowerShell.Create(runspace);
            ps.AddStatement().AddCommand("Import-Module").AddParameter("Name", "NetAdapter");
            ps.AddStatement().AddCommand("Get-NetAdapterAdvancedProperty").AddParameter("Name", nicName).AddParameter("RegistryKeyword", "*ReceiveBuffers");
            var result = ps.Invoke();
            runspace.Close();

            if (result is { Count: > 0 })
            {
                // RegistryValue arrives as a string array and only its first entry is parsed, so
                // ["2048"] gives 2048 and non-numeric text gives 0.
                if (result[0].Properties["RegistryValue"]?.Value is string[] { Length: > 0 } registryValues)
                {
                    return int.TryParse(registryValues[0], out var nValues) ? nValues : 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Asks Get-NetAdapterBinding for the driver's component id on the named adapter. No result
        /// means the driver is not installed; otherwise the first row's Enabled flag decides, and a
        /// non-boolean value counts as false.
        /// </summary>
        private static bool IsDriverInstalledOnWindows(string nicName, Driver driver)
        {
            using var ps = System.Management.Automation.PowerShell.Create();
            var cmd = ps.AddCommand("Get-NetAdapterBinding").AddParameter("Name", nicName);
            string componentId = driver switch
            {
                Driver.Photonfocus => "PFFilterDriverDev",
                Driver.IDS => "ids_gevcore",
                Driver.Basler => "basler_pylonGEV",
                _ => "x"
            };

            cmd.AddParameter("ComponentID", componentId);
            var result = ps.Invoke();
            if (result.Count == 0) return false; //Driver not installed
            return result[0].Properties["Enabled"].Value as bool? ?? false;
        }
    }
}
