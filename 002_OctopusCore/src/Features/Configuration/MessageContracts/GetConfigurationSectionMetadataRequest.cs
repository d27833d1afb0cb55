/*
 * Asks for the metadata of one configuration section, picked by its identifier.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts
{
    [MessageContract]
    public class GetConfigurationSectionMetadataRequest : IRequest<GetConfigurationSectionMetadataRequest, GetConfigurationSectionMetadataResponse>,
                                                      ISystemScoped
    {
        public GetConfigurationSectionMetadataRequest(ConfigurationSectionId id)
        {
            Id = id;
        }

        /// <summary>
        /// Leaves Id null; only a subclass or reflection can call it, and Required then fails until
        /// Id is set.
        /// </summary>
        protected GetConfigurationSectionMetadataRequest()
        {
        }

        [Required]
        public ConfigurationSectionId Id { get; set; }
    }
}
