/*
 * Handles the refresh command. It runs the license check, then the feature toggle, then asks the
 * refresh service to refresh the connection by id and returns an empty response.
 */
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class RefreshPlatformHubGitHubAppConnectionByIdCommandHandler(
    PlatformHubGitHubConnectionsFeatureToggle platformHubGitHubConnectionsFeatureToggle,
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
    IRefreshGitHubAppConnectionByIdService<Model.GitHub.PlatformHub.PlatformHubGitHubAppConnection> refreshGitHubAppConnectionByIdService)
    : IHandleCommand<RefreshPlatformHubGitHubAppConnectionByIdCommand,
        RefreshPlatformHubGitHubAppConnectionByIdResponse>
{
    public async Task<RefreshPlatformHubGitHubAppConnectionByIdResponse> Handle(RefreshPlatformHubGitHubAppConnectionByIdCommand command, CancellationToken cancellationToken)
    {
        // Uses the same gate order as the modify and get-by-id handlers, with the license check
        // before the toggle.
        processTemplatesLicenseChecker.CheckProcessTemplates();
        // A disabled toggle is reported as EntityNotFoundException, so the command behaves as
        // though the connection did not exist.
        if (!await platformHubGitHubConnectionsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        await refreshGitHubAppConnectionByIdService.RefreshConnection(command.Id, cancellationToken);

        return new RefreshPlatformHubGitHubAppConnectionByIdResponse();
    }
}
