/*
 * Gather identifying details of this device: the public IP from a web endpoint, a machine name,
 * the platform, and an ID from a network adapter address that CertificateWorkspace compares with a
 * certificate's recorded device.
 */
using Microsoft.Maui.Devices;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace LanleRex.Utils
{
    public class DeviceHandler
    {
       public static async Task<string> GetPublicIPAddress()
        {
            using (HttpClient client = new HttpClient())
            {
                // The endpoint comes from the ELLEVEX_PUBLIC_IP_URI environment variable when set;
                // any failure yields the text Unknown instead of throwing.
                try
                {
                    // Fetch public IP
                    return await client.GetStringAsync(Environment.GetEnvironmentVariable("ELLEVEX_PUBLIC_IP_URI") ?? "https://api64.ipify.org");
                }
                catch (Exception)
                {
                    return "Unknown";
                }
            }
        }

        //Retrieve public ip via self hosted API
        public static async Task<string> GetPublicIPFromR4BFront(string R4BFrontURI)
        {
            using (HttpClient client = new HttpClient())
            {
                // The path is joined by plain concatenation, so the base URI should be given
                // without a trailing slash.
                try
                {
                    // Fetch public IP
                    return await client.GetStringAsync(R4BFrontURI + "/ip");
                }
                catch (Exception)
                {
                    return "Unknown";
                }
            }
        }

        public static string GetMachineName()
        {
            return DeviceInfo.Manufacturer.ToUpper() + " " + DeviceInfo.Model;
        }

        public static string GetUserName()
        {
            return DeviceInfo.Name;
        }

        public static string GetPlatform()
        {
            return DeviceInfo.Platform.ToString();
        }

        public static string GetDeviceId()
        {
            // Uses the first non-loopback adapter in the order the OS lists them, with its address
            // as hex digits without separators. If that adapter has no address, later adapters are
            // not tried and the machine name is returned instead.
            var macAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();

            if (string.IsNullOrEmpty(macAddress))
            {
                return GetMachineName();
            }

            return macAddress;
        }
    }
}
