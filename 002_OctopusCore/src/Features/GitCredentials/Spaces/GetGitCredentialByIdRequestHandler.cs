/*
 * Answers a read request for one space Git credential by fetching the document by the request's id
 * value through a read-only store. It then maps the document to the resource shape returned in the
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.Spaces;

public class GetGitCredentialByIdRequestHandler (IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
    : IHandleRequest<GetGitCredentialByIdRequest, GetGitCredentialByIdResponse>
{
    public async Task<GetGitCredentialByIdResponse> Handle(GetGitCredentialByIdRequest request,
        CancellationToken cancellationToken)
    {
        // What happens when no document matches this id is decided by the store, not by this
        // handler.
        var gitCredential = await gitCredentialDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        return new GetGitCredentialByIdResponse(gitCredential.ToGitCredentialResource());
    }
}
