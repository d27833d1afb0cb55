/*
 * Asks a redirector, given the web configuration and the request, whether the client should go to
 * HTTPS. If so, it has the redirector handle the request and completes the response; otherwise it
 * passes the request on.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.WebPortal;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Middleware
{
    public class RedirectToHttpsMiddleware
    {
        readonly RequestDelegate next;
        readonly IHandleRedirectingToHttps httpsRedirector;

        public RedirectToHttpsMiddleware(RequestDelegate next, IHandleRedirectingToHttps httpsRedirector)
        {
            this.next = next;
            this.httpsRedirector = httpsRedirector;
        }

        public Task InvokeAsync(HttpContext context, IWebConfigurationMemento webConfiguration)
        {
            if (httpsRedirector.ShouldRedirectToHttps(webConfiguration, context.Request))
            {
                httpsRedirector.RedirectToHttps(webConfiguration, context.Request);
                // Completing the response without calling next keeps the rest of the pipeline from
                // running for this request.
                return context.Response.CompleteAsync();
            }

            return next(context);
        }
    }
}
