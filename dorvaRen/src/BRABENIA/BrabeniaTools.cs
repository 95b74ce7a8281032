/*
 * Two small network helpers: one parses a query string through System.Web's HttpUtility, and one
 * looks up a host name by DNS and returns its first IPv4 address as text.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace BRABENIA
{
    public static class BrabeniaTools
    {
        public static NameValueCollection ParseQueryString(string query)
        {
            return HttpUtility.ParseQueryString(query);
        }

        /// <summary>
        /// The name's first IPv4 address, or "" when it does not resolve.
        /// </summary>
        public static string GetIP(string hostName)
        {
            // A name that does not resolve (SocketException) ends at the empty-string result
            // below, as does a name with only IPv6 or other non-IPv4 addresses, since the loop
            // skips every address family other than InterNetwork.
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(hostName))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        return address.ToString();
                }
            }
            catch (SocketException)
            {
            }
            return "";
        }
    }
}
