/*
 * Only system configurators may act on WebPortalConfiguration documents; this is the single
 * restriction registered for the type.
 */
using Octopus.Core.WebPortal;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class WebPortalConfigurationRestriction : DocumentRestrictions<WebPortalConfiguration>
    {
        public WebPortalConfigurationRestriction()
        {
            Add<SystemConfiguratorsOnlyRestriction<WebPortalConfiguration>>();
        }
    }
}
