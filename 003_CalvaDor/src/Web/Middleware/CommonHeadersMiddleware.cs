/*
 * Adds headers to every response just before it starts, through OnStarting, so they apply whatever
 * later middleware writes. Each header provider gets the web configuration, a case-insensitive
 * copy of the request headers, the HTTPS flag and the request nonce. Their headers are appended in
 * provider order, followed by fixed Server and X-Robots-Tag headers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.WebPortal;
using CalvaDor.Web.Infrastructure.Headers;

namespace CalvaDor.Web.Middleware
{
    internal class CommonHeadersMiddleware
    {
        readonly RequestDelegate next;
        readonly IProvideResponseHeaders[] responseHeaderProviders;

        public CommonHeadersMiddleware(RequestDelegate next, IProvideResponseHeaders[] responseHeaderProviders)
        {
            this.next = next;
            this.responseHeaderProviders = responseHeaderProviders;
        }

        public async Task InvokeAsync(HttpContext context, IWebConfigurationMemento webConfiguration)
        {
            // The callback is registered before next runs, so it still fires for responses
            // produced downstream.
            context.Response.OnStarting(state =>
            {
                var ctx = (HttpContext) state;

                var nonce = ctx.GetNonce();

                foreach (var headerProvider in responseHeaderProviders)
                {
                    // The copy is rebuilt for each provider, with null values replaced by empty
                    // strings.
                    var requestHeaders = context.Request.Headers
                        .ToDictionary(pair => pair.Key, pair => pair.Value.Select(s => s ?? string.Empty), StringComparer.OrdinalIgnoreCase);
                    var providedHeaders = headerProvider.GetHeaders(webConfiguration, requestHeaders, context.Request.IsHttps, nonce)
                        .ToArray();
                    foreach (var (key, value) in providedHeaders)
                    {
                        // Append adds values rather than replacing them, so a header given by two
                        // providers carries both values.
                        ctx.Response.Headers.Append(key, value);
                    }
                }

                ctx.Response.Headers.Append("Server", "Octopus Deploy/");
                ctx.Response.Headers.Append("X-Robots-Tag", "noindex, nofollow");

                return Task.CompletedTask;
            }, context);

            await next(context);
        }
    }
}
