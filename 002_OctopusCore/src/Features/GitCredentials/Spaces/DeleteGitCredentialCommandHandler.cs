/*
 * Deletes a space Git credential by id. It loads the document, removes it through the store with
 * the store's extra flag set to true, and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitCredentials.Spaces;

public class DeleteGitCredentialCommandHandler (IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
    : IHandleCommand<DeleteGitCredentialCommand, DeleteGitCredentialResponse>
{
    public async Task<DeleteGitCredentialResponse> Handle(DeleteGitCredentialCommand command,
        CancellationToken cancellationToken)
    {
        // The document is loaded first because Remove takes the document itself rather than its
        // id.
        var gitCredential = await gitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        
        await gitCredentialDocumentStore.Remove(gitCredential, cancellationToken, true);
        return new DeleteGitCredentialResponse();
    }
}
