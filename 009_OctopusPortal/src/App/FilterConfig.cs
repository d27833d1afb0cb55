/*
 * Adds MVC filters that apply to every controller action in the application.
 */
using System.Web;
using System.Web.Mvc;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;

namespace Octopus.Portal.App
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // Turns off request validation everywhere, so form values containing markup reach
            // actions instead of being rejected.
            filters.Add(new ValidateInputAttribute(false));
            filters.Add(new UnitOfWorkFilter());
            filters.Add(new OctopusPrincipalFilter());
            filters.Add(new BrowserCachingFilter());
            filters.Add(new BetaExpiryFilter());
        }
    }
}
