/*
 * Exposes the upgrade configuration as a single resource that GET reads and PUT replaces, each
 * through its own custom action. The routes are registered with system rather than space scoping.
 */
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.NancyModules
{
    public class UpgradeConfigurationNancyModule : OctopusNancyModule
    {
        public UpgradeConfigurationNancyModule()
            : base(RouteScoping.System)
        {
            Get["/upgradeconfiguration"] = () => this.CustomAction<UpgradeConfigurationResource, UpgradeConfigurationGetAction>().WithDescription("Gets information about the upgrade configuration in use by the CalvaDor.");
            Put["/upgradeconfiguration"] = () => this.CustomAction<UpgradeConfigurationResource, UpgradeConfigurationUpdateAction>().WithDescription("Updates the upgrade configuration used by the CalvaDor.");
        }
    }
}
