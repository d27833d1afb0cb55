/*
 * Wraps the signing key configuration as saved by the set command; the Required attribute makes
 * validation reject a response with a null resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Signing.MessageContracts
{
    [MessageContract]
    public class SetSigningKeyConfigurationResponse
    {
        protected SetSigningKeyConfigurationResponse() { }
        public SetSigningKeyConfigurationResponse(SigningKeyConfigurationResource resource)
        {
            Resource = resource;
        }

        [Required]
        public SigningKeyConfigurationResource Resource { get; set; }
    }
}
