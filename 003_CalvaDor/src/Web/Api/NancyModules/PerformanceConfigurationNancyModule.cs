/*
 * Registers system-scoped GET and PUT handlers on the single /performanceconfiguration path, both
 * typed to the performance configuration resource, so reading and updating the settings share one
 * URL and differ only by HTTP method and action class.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class PerformanceConfigurationNancyModule : OctopusNancyModule
    {
        public PerformanceConfigurationNancyModule() : base(RouteScoping.System)
        {
            Get["/performanceconfiguration"] = () => this.CustomAction<PerformanceConfigurationResource, PerformanceConfigurationGetAction>().WithDescription("Get performance settings for the CalvaDor");
            Put["/performanceconfiguration"] = () => this.CustomAction<PerformanceConfigurationResource, PerformanceConfigurationUpdateAction>().WithDescription("Updates the performance settings for the CalvaDor");
        }
    }
}
