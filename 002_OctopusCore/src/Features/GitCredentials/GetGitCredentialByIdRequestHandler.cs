/*
 * Fetches one Git credential by its typed id from a read-only document store. It maps the model to
 * the shared resource shape through ToGitCredentialResource, the same mapping the platform hub
 * handlers use.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.GitCredentials.Mapping;
using Octopus.Core.Features.GitCredentials.MessageContracts;

namespace Octopus.Core.Features.GitCredentials;

public class GetGitCredentialByIdRequestHandler : IHandleRequest<MessageContracts.GetGitCredentialByIdRequest, MessageContracts.GetGitCredentialByIdResponse>
{
    readonly IReadOnlyDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore;

    public GetGitCredentialByIdRequestHandler(IReadOnlyDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore)
    {
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
    }

    public async Task<MessageContracts.GetGitCredentialByIdResponse> Handle(MessageContracts.GetGitCredentialByIdRequest request, CancellationToken cancellationToken)
    {
        var gitCredential = await gitCredentialDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        
        // The mapping is done here so that callers receive the resource shape rather than the
        // stored model.
        return new MessageContracts.GetGitCredentialByIdResponse(gitCredential.ToGitCredentialResource());
    }
}
