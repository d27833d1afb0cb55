/*
 * Returns one configuration section entry, chosen by the route id, with its Self, Values and
 * Metadata links. The entries are built and sorted once in the constructor, and a missing id gets
 * a 400.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions.Configuration
{
    public class ConfigurationSectionMetadataResponder : CustomActionWithIdResponder<ConfigurationSectionMetadataResponder>
    {
        private readonly List<ConfigurationSectionMetadata> configurations;

        public ConfigurationSectionMetadataResponder(IEnumerable<IHasConfigurationSettingsResource> configurations, ConfigurationRoutes configurationRoutes)
        {
            // No hidden filter is applied here, so a section left out of the list responder can
            // still be fetched by id.
            this.configurations = new ConfigHelper(configurations, configurationRoutes).GetConfigs();
        }

        protected override Permission ActionLevelPermission { get { return Permission.ConfigurationConfigureSystem; } }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // SingleOrDefault throws if two sections share the id rather than picking one; no
            // match yields null and the 400 below.
            var result = configurations.SingleOrDefault(c => c.Id == id);

            if (result == null)
                return RegisterBadRequest("Could not find a configuration set matching id " + id + ".").Response();

            return ResultRegistration.ReturnOctopusJson(this, result);
        }

        private static readonly OctopusJsonRegistration<ConfigurationSectionMetadata> ResultRegistration =
            RegisterReturnedResponse<ConfigurationSectionMetadata>(Nancy.HttpStatusCode.OK);
    }
}
