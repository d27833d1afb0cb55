/*
 * Request message naming the Let's Encrypt HTTP challenge token to look up. The token is its only
 * field, marked required, and the public constructor sets it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.LetsEncrypt.MessageContracts
{
    [MessageContract]
    public class GetLetsEncryptHttpChallengeRequest : IRequest<GetLetsEncryptHttpChallengeRequest, GetLetsEncryptHttpChallengeResponse>, ISystemScoped
    {
        protected GetLetsEncryptHttpChallengeRequest()
        {
        }

        public GetLetsEncryptHttpChallengeRequest(string token)
        {
            Token = token;
        }

        [Required]
        public string Token { get; set; }
    }
}
