/*
 * Base Razor page that exposes the principal held by the rendering OctopusController; pages
 * rendered by any other controller see null and count as not authenticated.
 */
using System.Web.Mvc;
using Octopus.Portal.Application.Authentication;

namespace Octopus.Portal.Application
{
    public abstract class OctopusBasePage<TModel> : WebViewPage<TModel>
    {
        public IOctopusPrincipal OctopusPrincipal
        {
            get
            {
                var octopusController = ViewContext.Controller as OctopusController;
                return octopusController != null ? octopusController.OctopusPrincipal : null;
            }
        }

        public bool IsAuthenticated
        {
            get { return OctopusPrincipal != null; }
        }
    }
}
