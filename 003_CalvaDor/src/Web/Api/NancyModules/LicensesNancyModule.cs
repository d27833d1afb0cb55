/*
 * Exposes the current license over HTTP through three routes (read, replace and a computed
 * status), each handed to its own action class and registered with system scoping rather than the
 * space scoping the other modules use.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class LicensesNancyModule : OctopusNancyModule
    {
        public LicensesNancyModule() : base(RouteScoping.System)
        {
            Get["/licenses/licenses-current"] = () => CustomAction<LicenseResource, LicenseGetCurrentAction>();

            Get["/licenses/licenses-current-status"] =
                () => CustomAction<LicenseStatusResource, LicenseStatusGetCurrentAction>()
                    .WithDescription("Calculates the status of the current Octopus license including compliance and maintenance expiry.");

            // This route shares its path with the first GET route, and only the HTTP verb tells
            // the two apart.
            Put["/licenses/licenses-current"] = () => CustomAction<LicenseResource, LicensePutCurrentAction>();
        }
    }
}
