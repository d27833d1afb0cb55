/*
 * Exposes the built-in package repository settings at one URL: GET returns a
 * BuiltInRepositoryConfigurationResource through the get action, and PUT hands the same resource
 * type to the update action.
 */
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure.OctopusNancyModule;

namespace CalvaDor.Web.Api.NancyModules
{
    public class BuiltInRepositoryNancyModule : Unsecure
    {
        public BuiltInRepositoryNancyModule()
        {
            Get["/api/repository/configuration"] =
                () => CustomAction<Core.Resources.BuiltInRepositoryConfigurationResource, BuiltInRepositoryConfigurationGetAction>()
                    .WithDescription("Gets the settings applied to the CalvaDor's built-in package repository");

            // Same path as the GET above; Nancy chooses the handler by HTTP verb, so both routes
            // share one resource shape.
            Put["/api/repository/configuration"] =
                () => CustomAction<Core.Resources.BuiltInRepositoryConfigurationResource, BuiltInRepositoryConfigurationUpdateAction>()
                    .WithDescription("Updates the settings applied to the CalvaDor's built-in package repository");
        }
    }
}
