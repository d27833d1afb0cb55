/*
 * Deletes a Platform Hub Git credential. Handle checks the process-templates licence, loads the
 * document by the command's ID value, removes it through the same store and returns an empty
 * response. The document is loaded first because Remove takes the model rather than the ID.
 */
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class DeletePlatformHubGitCredentialCommandHandler : IHandleCommand<DeletePlatformHubGitCredentialCommand, DeletePlatformHubGitCredentialResponse>
{
    readonly IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public DeletePlatformHubGitCredentialCommandHandler(IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<DeletePlatformHubGitCredentialResponse> Handle(DeletePlatformHubGitCredentialCommand command, CancellationToken cancellationToken)
    {
        // Comes before the read, so neither the read nor the removal happens ahead of the licence
        // check.
        processTemplatesLicenseChecker.CheckProcessTemplates();

        var gitCredential = await platformHubGitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        await platformHubGitCredentialDocumentStore.Remove(gitCredential, cancellationToken, true);

        return new DeletePlatformHubGitCredentialResponse();
    }

}
