/*
 * Contract that decides from web configuration and a request whether to redirect to HTTPS, and
 * performs that redirect.
 */
using Microsoft.AspNetCore.Http;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure
{
    public interface IHandleRedirectingToHttps
    {
        bool ShouldRedirectToHttps(IWebConfigurationMemento webConfiguration, HttpRequest requestUrl);
        void RedirectToHttps(IWebConfigurationMemento webConfiguration, HttpRequest nancyRequest);
    }
}
