/*
 * Deletes a Git credential by id. It loads the stored document first and then passes that loaded
 * entity to Remove, because Remove takes the document itself rather than its id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitCredentials;

public class DeleteGitCredentialCommandHandler : IHandleCommand<MessageContracts.DeleteGitCredentialCommand, MessageContracts.DeleteGitCredentialResponse>
{
    readonly IDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore;

    public DeleteGitCredentialCommandHandler(IDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore)
    {
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
    }

    public async Task<MessageContracts.DeleteGitCredentialResponse> Handle(MessageContracts.DeleteGitCredentialCommand command, CancellationToken cancellationToken)
    {
        // If the id is unknown, whatever GetAsync does on a miss happens here, and Remove is never
        // reached.
        var gitCredential = await gitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        await gitCredentialDocumentStore.Remove(gitCredential, cancellationToken);
        return new MessageContracts.DeleteGitCredentialResponse();
    }
}
