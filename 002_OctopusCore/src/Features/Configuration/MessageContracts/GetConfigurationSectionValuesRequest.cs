/*
 * Asks for the current values of one configuration section, chosen by its identifier.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts
{
    [MessageContract]
    public class GetConfigurationSectionValuesRequest : IRequest<GetConfigurationSectionValuesRequest, GetConfigurationSectionValuesResponse>,
                                                        ISystemScoped
    {
        public GetConfigurationSectionValuesRequest(ConfigurationSectionId id)
        {
            Id = id;
        }

        /// <summary>
        /// Leaves Id null for a subclass or reflection to fill in.
        /// </summary>
        protected GetConfigurationSectionValuesRequest()
        {
        }

        /// <summary>
        /// Required, so a request with a null Id fails validation.
        /// </summary>
        [Required]
        public ConfigurationSectionId Id { get; set; }
    }
}
