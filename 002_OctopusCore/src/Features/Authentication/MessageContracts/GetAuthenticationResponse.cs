/*
 * Response carrying the AuthenticationResource that GetAuthenticationRequestHandler builds. The
 * public constructor is the one that handler calls, and the property is marked Required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Authentication;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Authentication.MessageContracts
{
    [MessageContract]
    public class GetAuthenticationResponse
    {
        protected GetAuthenticationResponse()
        {
        }

        public GetAuthenticationResponse(AuthenticationResource authenticationResource)
        {
            AuthenticationResource = authenticationResource;
        }

        [Required]
        public AuthenticationResource AuthenticationResource { get; set; }
    }
}
