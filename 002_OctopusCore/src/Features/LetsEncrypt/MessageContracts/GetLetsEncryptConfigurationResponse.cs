/*
 * Response message carrying the Let's Encrypt configuration resource. The public constructor sets
 * Resource, while the protected parameterless one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.LetsEncrypt.MessageContracts
{
    [MessageContract]
    public class GetLetsEncryptConfigurationResponse
    {
        public GetLetsEncryptConfigurationResponse(LetsEncryptConfigurationResource resource)
        {
            Resource = resource;
        }

        [Required]
        public LetsEncryptConfigurationResource Resource { get; set; }

        protected GetLetsEncryptConfigurationResponse(){}
    }
}
