/*
 * Wraps the signing key configuration resource returned for a get request; the Required attribute
 * makes DataAnnotations validation reject a response whose resource is null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Signing.MessageContracts
{
    [MessageContract]
    public class GetSigningKeyConfigurationResponse
    {
        protected GetSigningKeyConfigurationResponse() { }
        public GetSigningKeyConfigurationResponse(SigningKeyConfigurationResource resource)
        {
            Resource = resource;
        }

        [Required]
        public SigningKeyConfigurationResource Resource { get; set; }
    }
}
