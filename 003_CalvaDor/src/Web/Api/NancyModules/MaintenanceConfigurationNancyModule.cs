/*
 * Serves a system-scoped endpoint to read and replace the maintenance configuration. GET and PUT
 * share one path, and each is handled by its own custom action typed to
 * MaintenanceConfigurationResource.
 */
namespace CalvaDor.Web.Api.NancyModules
{
    using Octopus.Core.Resources;
    using CalvaDor.Web.Api.Actions;
    using CalvaDor.Web.Infrastructure;
    using CalvaDor.Web.Infrastructure.Api;

    public class MaintenanceConfigurationNancyModule : OctopusNancyModule
    {
        public MaintenanceConfigurationNancyModule()
            : base(RouteScoping.System)
        {
            Get["/maintenanceconfiguration"] =
                _ => this.CustomAction<MaintenanceConfigurationResource, MaintenanceConfigurationGetAction>()
                     .WithDescription("Gets information about the maintenance configuration in use by the CalvaDor.");

            // Uses the same path and resource type as the GET, but with a separate update action
            // instead of the generic Modify helper.
            Put["/maintenanceconfiguration"] =
                _ => this.CustomAction<MaintenanceConfigurationResource, MaintenanceConfigurationUpdateAction>()
                         .WithDescription("Updates the maintenance configuration used by the CalvaDor.");
        }
    }
}
