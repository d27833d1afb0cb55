/*
 * Adds anti-caching headers to GET responses that set neither Expires nor Cache-Control. The
 * OnStarting callback is registered before calling the next middleware, so it runs after
 * downstream code has set its own headers but before any header is sent.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Octopus.Time;

namespace CalvaDor.Web.Middleware
{
    internal class DynamicContentHeadersMiddleware
    {
        private readonly RequestDelegate next;
        private readonly IClock clock;

        public DynamicContentHeadersMiddleware(RequestDelegate next, IClock clock)
        {
            this.next = next;
            this.clock = clock;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Headers can only be changed before they are sent, so the decision is deferred to
            // OnStarting; the context is passed in as the callback state.
            context.Response.OnStarting(state =>
            {
                var httpContext = (HttpContext)state;
                var response = httpContext.Response;
                var headers = response.Headers;

                if (HttpMethods.IsGet(httpContext.Request.Method) &&
                    !headers.ContainsKey("Expires") && !headers.ContainsKey("Cache-Control"))
                {
                    var typedHeaders = response.GetTypedHeaders();

                    // An expiry one day before the current UTC time marks the response as already
                    // stale.
                    typedHeaders.Expires = clock.GetUtcTime().AddDays(-1);
                    typedHeaders.CacheControl = new CacheControlHeaderValue
                    {
                        Private = true
                    };

                    // With an ETag the client may keep a private copy but must revalidate it;
                    // without one nothing may be cached or stored.
                    if (headers.ContainsKey("ETag"))
                    {
                        typedHeaders.CacheControl.MustRevalidate = true;
                    }
                    else
                    {
                        typedHeaders.CacheControl.NoCache = true;
                        typedHeaders.CacheControl.NoStore = true;
                    }
                }

                return Task.CompletedTask;
            }, context);

            await next.Invoke(context);
        }
    }
}
