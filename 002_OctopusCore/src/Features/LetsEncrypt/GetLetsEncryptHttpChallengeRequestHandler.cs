/*
 * Serves Let's Encrypt HTTP challenges. The token from the request is looked up in the challenge
 * repository and the stored response text is returned; a DomainException is thrown when no
 * response is known.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.LetsEncrypt.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.LetsEncrypt
{
    public class GetLetsEncryptHttpChallengeRequestHandler : IHandleRequest<GetLetsEncryptHttpChallengeRequest, GetLetsEncryptHttpChallengeResponse>
    {
        private readonly ILetsEncryptChallengeRepository letsEncryptChallengeRepository;

        public GetLetsEncryptHttpChallengeRequestHandler(ILetsEncryptChallengeRepository letsEncryptChallengeRepository)
        {
            this.letsEncryptChallengeRepository = letsEncryptChallengeRepository;
        }
        public async Task<GetLetsEncryptHttpChallengeResponse> Handle(GetLetsEncryptHttpChallengeRequest request, CancellationToken cancellationToken)
        {
            // The lookup is synchronous; awaiting a completed task keeps the async signature
            // without any real waiting.
            await Task.CompletedTask;
            var challengeResponse = this.letsEncryptChallengeRepository.GetResponseFor(request.Token);
            // Both a missing entry, which the repository returns as null, and an empty stored
            // response count as an invalid token.
            if (string.IsNullOrEmpty(challengeResponse))
                throw new DomainException("Invalid Let's Encrypt token supplied - no challenge response available.");
            return new GetLetsEncryptHttpChallengeResponse(challengeResponse);
        }
    }
}
