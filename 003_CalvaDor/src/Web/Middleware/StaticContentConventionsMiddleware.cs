/*
 * Applies URL conventions before other handling. The site root redirects to /app, and /app/
 * redirects to /app for GET but answers 405 for other methods. /swaggerui, with or without a
 * trailing slash, redirects to its index page. Each redirect keeps the path base, and all other
 * paths go to the next middleware.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Http;

namespace CalvaDor.Web.Middleware
{
    
    public class StaticContentConventionsMiddleware
    {
        readonly RequestDelegate next;

        public StaticContentConventionsMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var request = context.Request;
            var response = context.Response;
            if (request.Path == "/" || string.IsNullOrEmpty(request.Path))
            {
                response.Redirect(BuildRedirectPath(request, "/app"));
                await response.CompleteAsync();
                return;
            }

            // Only the exact "/app/" path is handled here; "/app" itself continues down the
            // pipeline.
            if (request.Path == "/app/")
            {
                if (HttpMethods.IsGet(request.Method))
                {
                    response.Redirect(BuildRedirectPath(request, "/app"));
                }
                else
                {
                    response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                }

                await response.CompleteAsync();
                return;
            }

            // PathString equality ignores case, so "/SwaggerUI" also matches.
            if (request.Path == "/swaggerui/" || request.Path == "/swaggerui")
            {
                response.Redirect(BuildRedirectPath(request, "/swaggerui/index.html"));
                await response.CompleteAsync();
                return;
            }

            await next(context);
        }

        static string BuildRedirectPath(HttpRequest request, string path)
        {
            // A forwarded prefix header, when found, takes precedence over PathBase. For example,
            // PathBase "/octo" gives "/octo/app", and an empty base gives plain "/app".
            var pathbase = request.TryGetForwardedPrefixHeader(out var forwardedPathbase)
                ? forwardedPathbase
                : request.PathBase;

            if (!string.IsNullOrEmpty(pathbase))
            {
                return $"{pathbase}{path}";
            }

            return path;
        }
    }
}
