/*
 * Accepts PUT configuration/{id}/values with an untyped body and turns it into a typed update. The
 * route id selects one registered IConfigurationSettingsProvider, and that provider's
 * MetadataResourceType is the type the JSON object is deserialized into. The result is then sent
 * to the mediator as a ModifyConfigurationSectionValuesCommand. An empty string body throws a
 * DomainException, and every other body that is not a JSON object gets a 400.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Configuration
{
    public class ModifyConfigurationSectionValuesController : SystemScopedApiController
    {
        private readonly IMediator mediator;
        private readonly ApiContractSerializer serializer;
        /// <summary>
        /// Holds all registered settings providers. The action looks up exactly one of them by Id
        /// to learn which type a section's values deserialize into.
        /// </summary>
        private readonly System.Collections.Generic.IEnumerable<IConfigurationSettingsProvider> configurations;

        public ModifyConfigurationSectionValuesController(
            IMediator mediator,
            ApiContractSerializer serializer,
            System.Collections.Generic.IEnumerable<IConfigurationSettingsProvider> configurations)
        {
            this.mediator = mediator;
            this.serializer = serializer;
            this.configurations = configurations;
        }

        [SwaggerOperation(
            Summary = "Updates the configuration values for a specific configuration section.",
            Description = "Refer to the configuration/{id}/metadata endpoint for details on the specific data structure required for a given configuration section id.",
            OperationId = "updateConfigurationSectionValues"),
         HttpPut("configuration/{id}/values"),
         ProducesResponseType(200), ProducesResponseType(400)]
        public async Task<object> ModifyConfigurationSectionValues([Required, FromRoute]string id, object body, CancellationToken cancellationToken)
        {
            switch (body)
            {
                case JObject jObject:
                {
                    var configurationId = id.ToConfigurationSectionId();

                    // Matching ignores case, so a converted id value "Abc" selects a provider
                    // whose Id is "abc". No match throws a DomainException, and two matching
                    // providers make SingleOrDefault throw an InvalidOperationException.
                    var configurationType = (configurations.SingleOrDefault(c => string.Equals(c.Id, configurationId.Value, StringComparison.OrdinalIgnoreCase))
                                            ?? throw new DomainException($"Could not find a configuration set matching id {configurationId}.")).MetadataResourceType;

                    // The JObject is written back to JSON text so that the ApiContractSerializer,
                    // not the input formatter, decides how the section's resource type is read.
                    var metadataResourceJson = jObject.ToString();
                    var resource = serializer.FromJson(metadataResourceJson, configurationType);

                    // The command carries the converted section id and the typed resource. The
                    // response's Resource becomes the body of the 200 reply.
                    var request = new ModifyConfigurationSectionValuesCommand(id.ToConfigurationSectionId(), resource);
                    var response = await mediator.Do(request, cancellationToken);
                    return response.Resource;
                }
                case string bodyAsString:
                {
                    // An empty string is reported as a missing body by throwing. A non-empty
                    // string leaves the switch and falls through to the 400 below.
                    if (string.IsNullOrEmpty(bodyAsString))
                        throw new DomainException("No request body was supplied.");
                    break;
                }
            }

            // Reached for a non-empty string, a null body, or any body that is neither a JObject
            // nor a string.
            return BadRequest();
        }
    }
}
