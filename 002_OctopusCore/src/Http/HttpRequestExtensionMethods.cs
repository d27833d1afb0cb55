/*
 * Reads a single X-Forwarded-Prefix header and turns it into a path prefix that always begins with
 * exactly one slash.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Octopus.Core.Http;

public static class HttpRequestExtensionMethods
{
    public static bool TryGetForwardedPrefixHeader(this HttpRequest request, out PathString prefix)
    {
        prefix = PathString.Empty;
        var forwardedPrefixHeader = request.Headers["X-Forwarded-Prefix"];
        // Absent, empty or repeated headers are rejected, and the value must be a well-formed
        // relative URI; "app" and "/app" both become "/app".
        if (!StringValues.IsNullOrEmpty(forwardedPrefixHeader) && forwardedPrefixHeader.Count == 1)
        {
            var sanitizedPrefixString = forwardedPrefixHeader.Single()!;
            if (Uri.IsWellFormedUriString(sanitizedPrefixString, UriKind.Relative))
            {
                prefix = "/" + sanitizedPrefixString.TrimStart('/');
                return true;
            }
        }

        return false;
    }
}
