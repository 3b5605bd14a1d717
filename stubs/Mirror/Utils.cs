// Stand-in for Mirror.Utils (Mirror): IsHeadless, and the local-address test the in-process client uses.
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Mirror
{
    public static partial class Utils
    {
        // Headless when VALVATOR_HEADLESS=1 or the program was started with -batchmode.
        public static bool IsHeadless()
        {
            // Mirror decides this only by whether Unity's graphics device type is Null, and reads
            // no environment variable or command line.
            if (Environment.GetEnvironmentVariable("VALVATOR_HEADLESS") == "1")
            {
                return true;
            }
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (string.Equals(arg, "-batchmode", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // True for localhost, loopback and this machine's own name or addresses (no name is resolved over the network).
        internal static bool IsLocalAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }
            address = address.Trim();
            if (string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                if (string.Equals(address, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            if (!IPAddress.TryParse(address.Trim('[', ']'), out IPAddress ip))
            {
                return false;
            }
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            {
                return true;
            }
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (info.Address.Equals(ip))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
