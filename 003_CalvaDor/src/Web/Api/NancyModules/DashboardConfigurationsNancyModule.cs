/*
 * Maps GET and PUT on a single space-scoped path to separate actions that read and update the
 * dashboard configuration. Both actions are typed to DashboardConfigurationResource, and neither
 * route sets a description.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class DashboardConfigurationsNancyModule : OctopusNancyModule
    {
        public DashboardConfigurationsNancyModule() : base(RouteScoping.Space)
        {
            Get["/dashboardconfiguration"] = () => CustomAction<DashboardConfigurationResource, DashboardConfigurationGetAction>();
            Put["/dashboardconfiguration"] = () => CustomAction<DashboardConfigurationResource, DashboardConfigurationUpdateAction>();
        }
    }
}
