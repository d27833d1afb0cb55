/*
 * Returns the metadata description for one configuration set, chosen by the route id, so a client
 * can learn the shape of that set's settings resource. It needs the ConfigurationConfigureSystem
 * permission and answers 400, not 404, when no set has the id.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Metadata;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Configuration
{
    public class ConfigurationItemMetadataResponder : CustomActionWithIdResponder<ConfigurationItemMetadataResponder>
    {
        private readonly IEnumerable<IHasConfigurationSettingsResource> configurations;

        public ConfigurationItemMetadataResponder(IEnumerable<IHasConfigurationSettingsResource> configurations)
        {
            this.configurations = configurations;
        }

        protected override Permission ActionLevelPermission { get { return Permission.ConfigurationConfigureSystem; } }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // A fresh generator is made per request, and it is given only the set's
            // MetadataResourceType, never any stored values.
            var generator = new MetadataGenerator();
            // String == is ordinal and case-sensitive; if several sets share an id, the first in
            // the injected sequence wins.
            var configuration = configurations.FirstOrDefault(c => c.Id == id);

            if (configuration == null)
                return RegisterBadRequest("Could not find a configuration set matching id " + id + ".").Response();

            var result = generator.GetMetadata(configuration.MetadataResourceType);

            return ResultRegistration.ReturnOctopusJson(this, result);
        }

        private static readonly OctopusJsonRegistration<Metadata> ResultRegistration =
            RegisterReturnedResponse<Metadata>(Nancy.HttpStatusCode.OK);
    }
}
