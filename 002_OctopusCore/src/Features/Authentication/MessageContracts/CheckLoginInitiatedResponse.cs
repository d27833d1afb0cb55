/*
 * Result of the login-initiated check. It wraps a LoginInitiatedResource that says whether an
 * external login was started and, if so, names the provider.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Authentication.MessageContracts
{
    [MessageContract]
    public class CheckLoginInitiatedResponse
    {
        protected CheckLoginInitiatedResponse()
        {
        }

        public CheckLoginInitiatedResponse(LoginInitiatedResource resource)
        {
            Resource = resource;
        }

        [Required]
        public LoginInitiatedResource Resource { get; set; }
    }
}
