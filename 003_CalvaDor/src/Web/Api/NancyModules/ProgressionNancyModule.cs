/*
 * Serves one space-scoped GET that returns a progression by its path id through a custom action,
 * with the event data version cache rule given the flag false.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ProgressionNancyModule : OctopusNancyModule
    {
        public ProgressionNancyModule() : base(RouteScoping.Space)
        {
            Get["/progression/{id}"] = () => this.CustomAction<ProgressionResource, ProgressionViewAction>().WithEventDataVersionCacheRule(false);
        }
    }
}
