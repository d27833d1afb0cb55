/*
 * Rejects every request with 503 while the web server is starting or stopping, and puts the
 * provider's status message in the HTTP reason phrase. Otherwise it passes the request on.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace CalvaDor.Web.Middleware
{
    public class WebServerStatusMiddleware
    {
        readonly RequestDelegate next;
        readonly IWebServerStatusProvider serverStatusProvider;

        public WebServerStatusMiddleware(RequestDelegate next, IWebServerStatusProvider serverStatusProvider)
        {
            this.next = next;
            this.serverStatusProvider = serverStatusProvider;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var response = context.Response;
            if (serverStatusProvider.State is OctopusWebServerState.Starting or OctopusWebServerState.Stopping)
            {
                response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                var responseFeature = context.Features.Get<IHttpResponseFeature>();
                // When the response feature is absent, only the status code is set.
                if (responseFeature != null)
                {
                    responseFeature.ReasonPhrase = serverStatusProvider.StatusMessage;
                }
                // Completing the response without calling next keeps requests from reaching any
                // handler until the server has finished starting.
                await response.CompleteAsync();
                return;
            }

            await next(context);
        }
    }
}
