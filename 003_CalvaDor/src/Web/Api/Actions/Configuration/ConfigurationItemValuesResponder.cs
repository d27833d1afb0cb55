/*
 * Returns the current values of one configuration set, picked by the route id, as JSON. Sets that
 * store settings directly are converted to their metadata resource type in display form, while
 * aggregated sets supply a ready-made resource. An unknown id, a set of neither kind, or any
 * exception while reading all give a 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Configuration
{
    public class ConfigurationItemValuesResponder : CustomActionWithIdResponder<ConfigurationItemValuesResponder>
    {
        private readonly IEnumerable<IHasConfigurationSettingsResource> configurations;

        public ConfigurationItemValuesResponder(IEnumerable<IHasConfigurationSettingsResource> configurations)
        {
            this.configurations = configurations;
        }

        protected override Permission ActionLevelPermission { get { return Permission.ConfigurationConfigureSystem; } }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var configuration = configurations.FirstOrDefault(c => c.Id == id);

            if (configuration == null)
                return RegisterBadRequest("Could not find a configuration set matching id " + id + ".").Response();

            try
            {
                IHasConfigurationSettings configurationSettings;
                // This check runs first, so a set implementing both IHasConfigurationSettings and
                // IHasAggregatedConfigurationSettings is always answered through GetConfiguration.
                if ((configurationSettings = configuration as IHasConfigurationSettings) != null)
                {
                    // Converting to MetadataResourceType keeps the output in the shape the
                    // metadata responder describes and the update responder binds.
                    return ResultRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo(configurationSettings.GetConfiguration(), configuration.MetadataResourceType, ResourceMapperMode.Display));
                }

                IHasAggregatedConfigurationSettings aggregatedConfigurationSettings;
                if ((aggregatedConfigurationSettings = configuration as IHasAggregatedConfigurationSettings) != null)
                {
                    // The aggregated resource is returned as given, with no ResourceMapper
                    // conversion.
                    return ResultRegistration.ReturnOctopusJson(this, aggregatedConfigurationSettings.GetConfigurationResource());
                }

                // Reached only when the set implements neither settings interface.
                return RegisterBadRequest("Unknown settings type for configuration set matching id " + id + ".").Response();
            }
            catch(Exception ex)
            {
                // The exception message is passed to the client in the 400 response.
                return RegisterBadRequest(ex.Message).Response();
            }
        }

        private static readonly OctopusJsonRegistration<object> ResultRegistration = RegisterReturnedResponse<object>(Nancy.HttpStatusCode.OK);
    }
}
