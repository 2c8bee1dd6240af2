using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Servico
{
    public static class Util
    {
        /// <summary>
        /// True for an IPv4 address written in four dotted parts, such as 127.0.0.1.
        /// </summary>
        public static bool verificaIpValido(string pIp)
        {
            IPAddress ip;
            return pIp != null && pIp.Split('.').Length == 4 && IPAddress.TryParse(pIp, out ip) && ip.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// The first IPv4 address of a host name; empty when it has none.
        /// </summary>
        public static string GetIP4Address(string pHost)
        {
            IPAddress ip = Dns.GetHostAddresses(pHost).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? "" : ip.ToString();
        }
    }
}
