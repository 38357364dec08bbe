/*
 * Extension that formats a client's remote address as decimal bytes joined with dots, the key
 * format the relay uses.
 */
using System.Net.Sockets;
using System.Net;

namespace DalnoVo.Networking.TCP {
    public static class Utilities {
        public static string GetIPV4AddressString(this TcpClient client) {
            return string.Join(".", ((IPEndPoint)client.Client.RemoteEndPoint).Address.GetAddressBytes());
        }
    }
}
