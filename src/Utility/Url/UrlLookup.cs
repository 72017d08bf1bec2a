/*
 * Replaces a URL's host with an IP address. An IP literal is kept as it is, while a name is
 * resolved with a 10-second limit and the first returned address is used. All resolved addresses
 * go out through ips.
 */
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Linq;
using System.Net;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        public static Uri Lookup(Uri url, out IPAddress[] ips)
        {
            ips = null;
            try
            {
                var host = url.Host;
                Log.Info("Resolving hostname '" + host + "'");
                if (IPAddress.TryParse(host, out var hostIp))
                {
                    ips = new[] { hostIp };
                }
                else
                {
                    DNSLookup.Resolve(host, 10, out var entry);
                    // preserve our (currently completely broken) behaviour of using only the first IP
                    host = entry.AddressList[0].ToString();
                    ips = entry.AddressList;
                    Log.Info("Resolved IPs: " + ips.ToArrayString());
                }

                var uri = new UriBuilder(url) { Host = host };
                return uri.Uri;
            }
            catch (AggregateException e)
            {
                // Task.Wait wraps lookup failures in an AggregateException, so the inner message
                // is the useful one to log; after any failure null is returned.
                Log.Warn("Lookup of '" + url?.Host + "' failed: " + e.InnerException?.Message);
            }
            catch (Exception e)
            {
                Log.Warn("Lookup of '" + url?.Host + "' failed: " + e.Message);
            }
            return null;
        }

        public static Uri Lookup(Uri url)
        {
            return Lookup(url, out _);
        }
    }
}
