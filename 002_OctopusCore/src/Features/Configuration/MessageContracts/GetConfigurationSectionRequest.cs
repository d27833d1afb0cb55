/*
 * Asks for one configuration section's name and description by its identifier.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts
{
    [MessageContract]
    public class GetConfigurationSectionRequest : IRequest<GetConfigurationSectionRequest, GetConfigurationSectionResponse>,
                                                  ISystemScoped
    {
        public GetConfigurationSectionRequest(ConfigurationSectionId id)
        {
            Id = id;
        }

        /// <summary>
        /// Only a subclass or reflection can use it, and it leaves Id null.
        /// </summary>
        protected GetConfigurationSectionRequest()
        {
        }

        /// <summary>
        /// Required, so a request whose Id is null fails validation.
        /// </summary>
        [Required]
        public ConfigurationSectionId Id { get; set; }
    }
}
