/*
 * Registers two space-scoped dashboard views, the standard one and a dynamic variant, served by
 * separate actions. Each is chained with WithEventDataVersionCacheRule, the same cache rule that
 * the environments summary route uses.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class DashboardsNancyModule : OctopusNancyModule
    {
        public DashboardsNancyModule() : base(RouteScoping.Space)
        {
            Get["/dashboard"] = () => CustomAction<DashboardResource, DashboardViewAction>()
                .WithEventDataVersionCacheRule();
            Get["/dashboard/dynamic"] = () => CustomAction<DashboardResource, DynamicDashboardViewAction>()
                .WithEventDataVersionCacheRule();
        }
    }
}
