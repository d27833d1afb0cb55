/*
 * Adds server headers and caching rules to Nancy responses. For static content it returns a
 * delegate that first checks whether the request must be redirected to HTTPS. Otherwise it builds
 * the response through compression and then header decoration. DynamicContent edits an existing
 * response in place and marks GET responses as expired unless they set their own caching headers.
 */
using System;
using System.Globalization;
using Nancy;
using Octopus.Core.WebPortal;
using CalvaDor.Web.Infrastructure.Headers;

namespace CalvaDor.Web.Infrastructure
{
    public static class OctopusResponseDecorator
    {
        /// <summary>
        /// One redirector instance is shared by every request the static delegates handle.
        /// </summary>
        private static readonly IHandleRedirectingToHttps HttpsRedirector = new HttpsRedirector();
        public static Func<NancyContext, string, Response> StaticContent(Func<NancyContext, string, Response> responsomatic, IResponseHeadersDecorator responseHeadersDecorator, IWebConfigurationMemento webConfiguration)
        {
            return (context, s) =>
            {
                // The chain is rebuilt on every call, and decoration wraps the compressed handler,
                // so headers land on the response it returns.
                return !HttpsRedirector.ShouldRedirectToHttps(webConfiguration, context.Request.Url)
                    ? DecorateStaticContentWithHttpHeaders(NancyCompression.CompressStaticContent(responsomatic), responseHeadersDecorator, webConfiguration)(context, s)
                    : HttpsRedirector.RedirectToHttps(webConfiguration, context.Request);
            };
        }

        public static void DynamicContent(NancyContext context)
        {
            var response = context.Response;
            // With no response there is nothing to decorate.
            if (response == null) return;

            response.WithHeader("Server", "Octopus Deploy/");
            response.WithHeader("X-UA-Compatible", "IE=edge");

            var headers = response.Headers;

            // Expire (and do not cache) any dynamic content, if it does not already contain cachecontrol and method was get
            if (context.Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) && !headers.ContainsKey("Expires") && !headers.ContainsKey("Cache-Control"))
            {
                // With an ETag the policy is "private must-revalidate", so clients can revalidate;
                // otherwise it is "private no-cache, no-store".
                var cachePolicy = "private " + (headers.ContainsKey("ETag") ? "must-revalidate" : "no-cache, no-store");
                // A date one day in the past, in RFC 1123 format, makes the response already
                // expired.
                headers.Add("Expires", DateTime.UtcNow.AddDays(-1.0).ToString("R", DateTimeFormatInfo.InvariantInfo));
                headers.Add("Cache-Control", cachePolicy);
            }
        }

        public static void CompressIfPossible(NancyContext context)
        {
            NancyCompression.CompressIfPossible(context);
        }

        private static Func<NancyContext, string, Response> DecorateStaticContentWithHttpHeaders(Func<NancyContext, string, Response> responsomatic, IResponseHeadersDecorator responseHeadersDecorator, IWebConfigurationMemento webConfiguration)
        {
            return (context, s) =>
            {
                var response = responsomatic(context, s);
                // A null from the inner handler is passed on without headers.
                if (response == null) return null;

                response.WithHeader("Server", "Octopus Deploy/");
                response.WithHeader("X-UA-Compatible", "IE=Edge,chrome=1");
                responseHeadersDecorator.Decorate(context, response, webConfiguration);

                return response;
            };
        }
    }
}
