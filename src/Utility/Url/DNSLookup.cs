/*
 * Resolves a host name with a timeout given in seconds, asking for any address family when the OS
 * supports IPv6 and for IPv4 otherwise, and throws IOException on timeout.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        public static void Resolve(string host, int timeout, out IPHostEntry entry)
        {
            var t = Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork);
            if (!t.Wait(timeout * 1000))
            {
                throw new IOException("Timeout when looking up '" + host + "'.");
            }
            entry = t.Result;
        }
    }
}
