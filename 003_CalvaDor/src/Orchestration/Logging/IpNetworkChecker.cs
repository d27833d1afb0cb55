/*
 * Reports whether an address falls inside any of the given CIDR network strings. A null address
 * gives false, and any string that fails to parse counts as no match.
 */
using System.Net;

namespace CalvaDor.Orchestration.Logging
{
    static class IpNetworkChecker
    {
        public static bool IsIpAddressInRangeOfAnyIpNetworks(IPAddress ipAddress, IEnumerable<string> ipNetworks)
            => ipAddress != null && ipNetworks.Any(ip =>
            {
                try
                {
                    var ipNetwork = IPNetwork2.Parse(ip, CidrGuess.ClassLess);
                    return ipNetwork.Contains(ipAddress);
                }
                catch
                {
                    return false;
                }
            });
    }
}
