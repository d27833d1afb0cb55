/*
 * Exposes the editable server configuration at system scope. A GET and a PUT on the same path
 * share one resource type, with reading and writing split between two custom action classes. A
 * separate settings path lists configuration through an action that names no resource type.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ServerConfigurationNancyModule : OctopusNancyModule
    {
        public ServerConfigurationNancyModule() : base(RouteScoping.System)
        {
            Get["/serverconfiguration"] = () =>
                this.CustomAction<ServerConfigurationResource, ServerConfigurationGetAction>()
                    .WithDescription("Gets information about the editable server configuration in use by the CalvaDor");
            
            Put["/serverconfiguration"] = () =>
                this.CustomAction<ServerConfigurationResource, ServerConfigurationUpdateAction>()
                    .WithDescription("Updates the server configuration used by the CalvaDor");

            Get["/serverconfiguration/settings"] = () =>
                this.CustomAction<ServerConfigurationSettingsListAction>()
                    .WithDescription("Gets information about the server configuration in use by the CalvaDor");
        }
    }
}
