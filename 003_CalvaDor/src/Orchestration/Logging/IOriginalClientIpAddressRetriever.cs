/*
 * Extracts the original client IP address from an HTTP context, or returns null.
 */
using System.Net;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Orchestration.Logging;

public interface IOriginalClientIpAddressRetriever
{
    IPAddress? Get(HttpContext httpContext);
}
