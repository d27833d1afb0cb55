/*
 * Updates one configuration set from the request body. The body is bound to the set's metadata
 * resource type, applied onto the currently stored settings, saved, and the settings read back
 * afterwards are returned in display form. A missing body gets its own 400, and any exception from
 * binding, applying, saving or reading is turned into a 400 carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Configuration
{
    public class ConfigurationItemUpdateResponder : CustomActionWithIdResponder<ConfigurationItemUpdateResponder>
    {
        /// <summary>
        /// Unlike the read responders, this one is injected with IHasConfigurationSettings, so only
        /// sets that expose GetConfiguration and SetConfiguration can be matched and updated here.
        /// </summary>
        private readonly IEnumerable<IHasConfigurationSettings> configurations;

        public ConfigurationItemUpdateResponder(IEnumerable<IHasConfigurationSettings> configurations)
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
                // Binding targets MetadataResourceType, the same type the metadata responder
                // describes, so clients send back the shape they were told about.
                var newSettings = BindAndValidate(configuration.MetadataResourceType);
                if (newSettings.None())
                    return noRequestBody.Response();

                // The stored settings are fetched first so the incoming values are applied on top
                // of them rather than onto a new object.
                var existing = configuration.GetConfiguration();
                
                // Apply new values to the existing values object
                ResourceMapper.ApplyToExisting(newSettings.Value, existing);

                // Update settings
                configuration.SetConfiguration(existing);

                // Get settings back from db (ensure if validation/transforms happen, we get them)
                var updated = configuration.GetConfiguration();
                return ResultRegistration.ReturnOctopusJson(this,  ResourceMapper.ConvertTo(updated, configuration.MetadataResourceType, ResourceMapperMode.Display));
            }
            catch(Exception ex)
            {
                // This also covers failures inside SetConfiguration, so a rejected save is
                // reported as a 400 with its message.
                return RegisterBadRequest(ex.Message).Response();
            }
        }

        private static readonly OctopusJsonRegistration<object> ResultRegistration = RegisterReturnedResponse<object>(Nancy.HttpStatusCode.OK);
        private static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");
    }
}
