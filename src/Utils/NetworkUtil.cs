/*
 * Finds this machine's IPv4 addresses, either through a DNS lookup of the host name or by walking
 * the network interfaces and keeping non-loopback addresses on Ethernet and Wi-Fi adapters.
 */
namespace MJPEGServer.Utils
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;

    public class NetworkUtil
    {
        public static IPAddress GetLocalIPAddress()
        {
            // Returns the first IPv4 address in the order DNS lists them and logs it; a host with
            // no IPv4 address reaches the throw below.
            IPAddress[] ips = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress ip in ips)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    Console.WriteLine(ip);
                    return ip;
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        public static void DisplayIPAddresses()
        {
            // Collects one line per matching address with its interface name; if nothing matches,
            // an empty line is printed.
            StringBuilder sb = new StringBuilder();
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                IPInterfaceProperties iPInterfaceProperties = networkInterface.GetIPProperties();
                foreach (IPAddressInformation iPAddressInformation in iPInterfaceProperties.UnicastAddresses)
                {
                    if (iPAddressInformation.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    if (IPAddress.IsLoopback(iPAddressInformation.Address))
                    {
                        continue;
                    }
                    // Only Ethernet and Wi-Fi adapters count; other types, such as tunnel
                    // adapters, are skipped even when their address qualifies.
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        sb.AppendLine(iPAddressInformation.Address.ToString() + " (" + networkInterface.Name + ")");
                    }
                }
            }
            Console.WriteLine(sb.ToString());
        }

        public static IPAddress GetLocalEthernetIpAddress()
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                IPInterfaceProperties iPInterfaceProperties = networkInterface.GetIPProperties();
                foreach (IPAddressInformation iPAddressInformation in iPInterfaceProperties.UnicastAddresses)
                {
                    if (iPAddressInformation.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    if (IPAddress.IsLoopback(iPAddressInformation.Address))
                    {
                        continue;
                    }
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        // The interface name must equal Ethernet exactly, case included; the first
                        // such IPv4 address is returned.
                        if (networkInterface.Name == "Ethernet")
                        {
                            return iPAddressInformation.Address;
                        }
                    }
                }
            }
            return IPAddress.None;
        }
    }
}
