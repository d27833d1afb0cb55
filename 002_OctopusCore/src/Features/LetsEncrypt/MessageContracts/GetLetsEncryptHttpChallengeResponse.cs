/*
 * Response message holding the challenge response text for a token. The public constructor sets
 * it, and it is marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.LetsEncrypt.MessageContracts
{
    [MessageContract]
    public class GetLetsEncryptHttpChallengeResponse
    {
        protected GetLetsEncryptHttpChallengeResponse(){}

        public GetLetsEncryptHttpChallengeResponse(string challenge)
        {
            Challenge = challenge;
        }

        [Required]
        public string Challenge { get; set; }
    }
}
