/*
 * Response to the modify command, returning the configuration resource as it stands after the
 * change has been saved.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.LetsEncrypt.MessageContracts
{
    [MessageContract]
    public class ModifyLetsEncryptConfigurationResponse
    {
        protected ModifyLetsEncryptConfigurationResponse()
        {
        }

        public ModifyLetsEncryptConfigurationResponse(LetsEncryptConfigurationResource resource)
        {
            Resource = resource;
        }

        [Required]
        public LetsEncryptConfigurationResource Resource { get; set; }
    }
}
