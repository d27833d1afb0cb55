/*
 * Answers CORS preflight requests with 204 and an empty body, without calling the rest of the
 * pipeline, but only when a CORS whitelist is configured. All other requests pass through.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Middleware
{
    public class CorsPreflightRequestMiddleware
    {
        readonly RequestDelegate next;

        public CorsPreflightRequestMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public Task InvokeAsync(HttpContext context, IWebConfigurationMemento webConfiguration)
        {
            // When the whitelist is null or empty, preflight requests fall through to the next
            // middleware.
            if (IsPreflightOptionsRequest(context) && !string.IsNullOrEmpty(webConfiguration.CorsWhitelist))
            {
                context.Response.StatusCode = 204;
                return Task.CompletedTask;
            }

            return next(context);
        }

        /// <summary>
        /// A preflight needs both the OPTIONS method and an Access-Control-Request-Method header. A
        /// plain OPTIONS request without that header is passed on.
        /// </summary>
        static bool IsPreflightOptionsRequest(HttpContext context)
            => context.Request.Method == "OPTIONS" && context.Request.Headers.ContainsKey("Access-Control-Request-Method");
    }
}
