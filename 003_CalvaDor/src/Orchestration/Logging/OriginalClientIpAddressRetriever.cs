/*
 * Works out the client IP address for a request. The X-Forwarded-For header is consulted only when
 * the direct peer lies in a trusted proxy network and the header is present. The header values are
 * then joined, split on commas, and walked from the last entry towards the first. The first
 * address outside the trusted networks is returned, or the first entry of the header if every
 * address is trusted. An unparseable entry makes it fall back to the connection's remote address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.WebPortal;
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public class OriginalClientIpAddressRetriever : IOriginalClientIpAddressRetriever
    {
        const string XForwardedForHeaderName = "X-Forwarded-For";

        readonly ILogger logger;
        readonly IWebConfigurationMemento webConfigurationMemento;

        public OriginalClientIpAddressRetriever(ILogger logger, IWebConfigurationMemento webConfigurationMemento)
        {
            this.logger = logger;
            this.webConfigurationMemento = webConfigurationMemento;
        }

        public IPAddress Get(HttpContext httpContext)
        {
            var valuesOfXForwardedHeaders = GetValuesOfXForwardedHeaders(httpContext);
            var ipNetworks = GetTrustedProxies();

            if (IpNetworkChecker.IsIpAddressInRangeOfAnyIpNetworks(httpContext.Connection.RemoteIpAddress, ipNetworks) && valuesOfXForwardedHeaders.Any())
            {
                // Example: header "A, B" where B is trusted and A is not. Reversed, the walk is
                // [B, A]; B is skipped and A is returned.
                var ipAddressesInXForwardedHeaders = SplitHeaderValuesIntoIndividualIpAddresses(valuesOfXForwardedHeaders);
                ipAddressesInXForwardedHeaders.Reverse();
                // Because the list was reversed, Last() is the header's first entry, which ends
                // the walk when every entry is trusted.
                var rightMostIpAddress = ipAddressesInXForwardedHeaders.Last();

                foreach (var ipAddressInXForwardedHeader in ipAddressesInXForwardedHeaders)
                {
                    // IPEndPoint.TryParse accepts a bare address or address:port, so an entry
                    // carrying a port still parses and the port is dropped.
                    if (IPEndPoint.TryParse(ipAddressInXForwardedHeader, out var endpoint))
                    {
                        var ipAddress = endpoint.Address;

                        // The comparison is on strings, so the walk stops at any entry textually
                        // equal to the header's first entry.
                        if (!IpNetworkChecker.IsIpAddressInRangeOfAnyIpNetworks(ipAddress, ipNetworks) || ipAddressInXForwardedHeader == rightMostIpAddress)
                            return ipAddress;
                    }
                    else
                    {
                        logger.Warning("Unable to parse IP address found in X-Forwarded-For header: {IPAddress}. The client IP address will be used.",
                            ipAddressInXForwardedHeader);
                        return httpContext.Connection.RemoteIpAddress;
                    }
                }
            }

            return httpContext.Connection.RemoteIpAddress;
        }

        string[] GetTrustedProxies()
        {
            var trustedProxies = webConfigurationMemento.TrustedProxies;
            return trustedProxies;
        }

        static List<string> SplitHeaderValuesIntoIndividualIpAddresses(IEnumerable<string> values)
        {
            // Joining before splitting handles both repeated header lines and comma lists within
            // one line. Surrounding spaces are trimmed. An empty entry, such as one produced by a
            // trailing comma, stays in the list and fails to parse.
            return [.. string.Join(',', values).Split(',').Select(ip => ip.Trim())];
        }

        static List<string> GetValuesOfXForwardedHeaders(HttpContext httpContext)
        {
            // Null values among the header's StringValues are dropped.
            return [..httpContext.Request.Headers[XForwardedForHeaderName].WhereNotNull()];
        }
    }
}
