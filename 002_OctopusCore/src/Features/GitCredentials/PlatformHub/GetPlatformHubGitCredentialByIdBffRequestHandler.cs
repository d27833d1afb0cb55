/*
 * Returns one platform hub Git credential by id. It reads from a read-only document store and maps
 * the model through ToGitCredentialResource, so the response has the same resource shape as the
 * space-level Git credential lookups.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitCredentials.Mapping;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class GetPlatformHubGitCredentialByIdBffRequestHandler : IHandleRequest<GetPlatformHubGitCredentialByIdBffRequest, GetPlatformHubGitCredentialByIdBffResponse>
{
    readonly IReadOnlyDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;

    public GetPlatformHubGitCredentialByIdBffRequestHandler(IReadOnlyDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
    }

    public async Task<GetPlatformHubGitCredentialByIdBffResponse> Handle(GetPlatformHubGitCredentialByIdBffRequest request, CancellationToken cancellationToken)
    {
        // The lookup uses the string inside the typed id, because the store is keyed by string.
        var gitCredential = await platformHubGitCredentialDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        return new GetPlatformHubGitCredentialByIdBffResponse(gitCredential.ToGitCredentialResource());
    }
}
