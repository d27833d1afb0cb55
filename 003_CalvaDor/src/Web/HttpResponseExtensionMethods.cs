/*
 * Sets the response's Expires header to one year after utcNow, written with the invariant-culture
 * R pattern, which is the RFC 1123 form used by HTTP dates.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web;

public static class HttpResponseExtensionMethods
{
    public static void SetExpiresToAYear(this HttpResponse response, DateTimeOffset utcNow)
    {
        response.Headers.Expires = utcNow.AddYears(1).ToString("R", DateTimeFormatInfo.InvariantInfo);
    }
}
