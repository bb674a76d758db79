/*
 * Reads remote endpoint details from a TcpClient and looks up local network interfaces by IPv4
 * address or by Description. SetNetworkAddress resolves ServerSettings.Default.NetworkInterface to
 * an interface, then stores its IPv4 address in ServerSettings.Default.Address and saves.
 * EurekaLicenseUtility.GetNetworkAddress later returns that stored address as the "nw" serial.
 * CheckNetwork reports whether the configured interface is up.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EurekaLicenseLibrary
{
    public class NetUtility
    {
        /// <summary>
        /// Tries reverse DNS on the remote address and falls back to the IP string on a
        /// SocketException; other exceptions reach the caller.
        /// </summary>
        public static string GetClientHostName(TcpClient client)
        {
            if (client == null)
            {
                return (string.Empty);
            }

            try
            {                 
                IPEndPoint ep = (IPEndPoint)client.Client.RemoteEndPoint;

                IPAddress ip = ep.Address;

                IPHostEntry host = Dns.GetHostEntry(ip);

                return (host.HostName);
            }
            catch (SocketException e)
            {
                return (GetClientIpAddress(client));
            }

        }
        /// <summary>
        /// The cast assumes an IP endpoint, and nothing here catches a disconnected socket.
        /// </summary>
        public static string GetClientIpAddress(TcpClient client)
        {
            if (client == null)
            {
                return (string.Empty);
            }

            IPEndPoint ep = (IPEndPoint)client.Client.RemoteEndPoint;

            return (ep.Address.ToString());

        }
        public static string GetClientPort(TcpClient client)
        {
            if (client == null) return (string.Empty);

            IPEndPoint ep = (IPEndPoint)client.Client.RemoteEndPoint;

            return (ep.Port.ToString());
        }
        /// <summary>
        /// Returns the first interface, in any operational state, with an IPv4 unicast address
        /// whose string matches addr exactly, or null.
        /// </summary>
        public static NetworkInterface GetNetworkInterfaceByAddress(string addr)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        if (ip.Address.ToString() != addr) continue;
                        return (ni);
                    }
                }
            }

            return (null);
        }
        /// <summary>
        /// Matches on Description, not Name. The interface must be up and have at least one IPv4
        /// unicast address; otherwise the result is null.
        /// </summary>
        public static NetworkInterface GetNetworkInterfaceByName(string name)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = ni.GetIPProperties();
                foreach (UnicastIPAddressInformation ip in properties.UnicastAddresses)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        if (ni.Description != name) continue;
                        return (ni);
                    }
                }
            }

            return (null);
        }
        /// <summary>
        /// Unlike GetNetworkInterfaceByName, no address is required, so an up interface with only
        /// IPv6 still matches.
        /// </summary>
        public static NetworkInterface GetActiveNetworkInterfaceByName(string name)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni == null) continue;
                if ((ni.OperationalStatus == OperationalStatus.Up) && (ni.Description == name))
                {
                    return (ni);
                }
            }

            return (null);
        }
        /// <summary>
        /// The loop does not stop at the first match. With several IPv4 addresses each one is saved
        /// in turn and the last remains; with no matching interface the settings are left
        /// untouched.
        /// </summary>
        public static void SetNetworkAddress()
        {
            NetworkInterface ni = GetNetworkInterfaceByName(ServerSettings.Default.NetworkInterface);
            if (ni != null)
            {
                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        ServerSettings.Default.Address = ip.Address.ToString();
                        ServerSettings.Default.Save();
                    }
                }
            }
        }
        /// <summary>
        /// Relies on the active lookup, so it checks only the up status and Description, not
        /// whether an address exists.
        /// </summary>
        public static bool CheckNetwork()
        {
            NetworkInterface ni = GetActiveNetworkInterfaceByName(ServerSettings.Default.NetworkInterface);
            if (ni != null)
                return true;

            return false;
        }
        /// <summary>
        /// Returns the first IPv4 unicast address, or empty for a null interface or one with only
        /// IPv6.
        /// </summary>
        public static string GetNetworkInterfaceAddress(NetworkInterface ni)
        {
            if (ni == null) return (string.Empty);

            foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return (ip.Address.ToString());  
                }
            }

            return (string.Empty);
        }    
    }
}
