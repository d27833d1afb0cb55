/*
 * Handles the mediator command that deletes a platform hub GitHub App connection by id. It uses
 * the same gate as creation: the license check runs first, and a not-found error follows when the
 * platform hub connections toggle is off. The shared deletion service then does the work.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub.PlatformHub;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class DeletePlatformHubGitHubAppConnectionByIdCommandHandler(PlatformHubGitHubConnectionsFeatureToggle platformHubGitHubConnectionsFeatureToggle, IDeleteGitHubAppConnectionByIdService<PlatformHubGitHubAppConnection> deleteGitHubAppConnectionByIdService, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker) : IHandleCommand<DeletePlatformHubGitHubAppConnectionByIdCommand, DeletePlatformHubGitHubAppConnectionByIdResponse>
{
    public async Task<DeletePlatformHubGitHubAppConnectionByIdResponse> Handle(DeletePlatformHubGitHubAppConnectionByIdCommand byIdCommand, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        
        if (!await platformHubGitHubConnectionsFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException();

        // The deletion is delegated to the generic service typed to the platform hub connection,
        // so only that connection type is targeted.
        await deleteGitHubAppConnectionByIdService.DeleteConnectionById(byIdCommand.Id, cancellationToken);
        
        // The response carries no data, and reaching this line means the deletion call completed.
        return new DeletePlatformHubGitHubAppConnectionByIdResponse();
    }
}
