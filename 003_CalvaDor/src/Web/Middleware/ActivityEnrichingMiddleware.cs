/*
 * Tags the current diagnostics Activity with the user agent that UserAgentParser reads from the
 * request headers, then passes the request on to the next middleware.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Middleware
{
    public class ActivityEnrichingMiddleware
    {
        readonly RequestDelegate next;

        public ActivityEnrichingMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext httpContext)
        {
            var userAgent = UserAgentParser.GetUserAgentHeaderValue(httpContext.Request.Headers);
            // No tag is set when no user agent value is found.
            if (userAgent != null)
            {
                Activity.Current?.SetTag("user_agent.derived", userAgent);
            }

            await next(httpContext);
        }
    }
}
