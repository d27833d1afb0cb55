/*
 * Lists every visible configuration section, sorted by name, inside a collection that carries a
 * Self link to the index and a Template link. The visible set is filtered and materialised once in
 * the constructor, so every request returns the same pre-built list without consulting the
 * configurations again.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions.Configuration
{
    public class ConfigurationSectionListResponder : CustomActionResponder<ConfigurationSectionListResponder>
    {
        private readonly List<ConfigurationSectionMetadata> configurations;
        private readonly ConfigurationRoutes configurationRoutes;

        public ConfigurationSectionListResponder(IEnumerable<IHasConfigurationSettingsResource> configurations, ConfigurationRoutes configurationRoutes)
        {

            this.configurationRoutes = configurationRoutes;

            // This is here because if there's ever a time where we need to stop using a certain configuration
            // we can set the hidden property to true and still have it me migrateable and not display in the UI.
            var visibleConfigurations = configurations.Where(c => !(c as IHiddenConfigurationSettings)?.IsHidden ?? true);
            // GetConfigs returns a List, so the deferred filter and projection run here, once per
            // responder instance.
            this.configurations = new ConfigHelper(visibleConfigurations, configurationRoutes).GetConfigs();
        }

        protected override Permission ActionLevelPermission { get { return Permission.ConfigurationConfigureSystem; } }

        protected override IResponseProvider ExecuteRegistered()
        {
            // The Template link is resolved with no route values.
            return ResultRegistration.ReturnOctopusJson(this, new ResourceCollection<ConfigurationSectionMetadata>(configurations, LinkCollection.Self(configurationRoutes.Index).Add("Template", ResolveLink(configurationRoutes.Template, null))));
        }

        private static readonly OctopusJsonRegistration<ResourceCollection<ConfigurationSectionMetadata>> ResultRegistration =
            RegisterReturnedResponse<ResourceCollection<ConfigurationSectionMetadata>>(Nancy.HttpStatusCode.OK);
    }
}
