/*
 * Serves the system-wide features configuration, reading it with GET and replacing it with PUT on
 * the same path.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    [ExcludeFromCodeCoverage]
    public class FeaturesConfigurationNancyModule : OctopusNancyModule
    {
        public FeaturesConfigurationNancyModule()
            : base(RouteScoping.System)
        {
            Get["/featuresconfiguration"] = () => this.CustomAction<FeaturesConfigurationResource, FeaturesConfigurationGetAction>()
                .WithDescription("Gets information about the features configuration in use by the CalvaDor");

            // Same path as the GET above; Nancy picks the route by HTTP verb, and this one binds a
            // FeaturesConfigurationResource body for the update action.
            Put["/featuresconfiguration"] = () => this.CustomAction<FeaturesConfigurationResource, FeaturesConfigurationUpdateAction>()
                .WithDescription("Updates the features configuration used by the CalvaDor");
        }
    }
}
