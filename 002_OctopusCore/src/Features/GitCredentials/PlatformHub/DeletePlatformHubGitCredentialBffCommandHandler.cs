/*
 * Deletes a platform hub Git credential. It loads the document by the raw value of the typed id
 * and hands that loaded entity to Remove, which works on the document rather than the id. The
 * response carries no data.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class DeletePlatformHubGitCredentialBffCommandHandler : IHandleCommand<DeletePlatformHubGitCredentialBffCommand, DeletePlatformHubGitCredentialBffResponse>
{
    readonly IDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;

    public DeletePlatformHubGitCredentialBffCommandHandler(IDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
    }

    public async Task<DeletePlatformHubGitCredentialBffResponse> Handle(DeletePlatformHubGitCredentialBffCommand command, CancellationToken cancellationToken)
    {
        // An unknown id is handled by GetAsync, before Remove is called.
        var gitCredential = await platformHubGitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        await platformHubGitCredentialDocumentStore.Remove(gitCredential, cancellationToken);
        return new DeletePlatformHubGitCredentialBffResponse();
    }
}
