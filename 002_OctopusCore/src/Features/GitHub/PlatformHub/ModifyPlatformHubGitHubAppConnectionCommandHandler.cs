/*
 * Handles the modify command for a PlatformHub GitHub App connection. It runs the license check,
 * then the feature toggle, then has the modify service apply the new repository ids.
 */
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class ModifyPlatformHubGitHubAppConnectionCommandHandler(
    IModifyGitHubAppConnectionService<Model.GitHub.PlatformHub.PlatformHubGitHubAppConnection> modifyGitHubAppService,
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
    PlatformHubGitHubConnectionsFeatureToggle platformHubGitHubConnectionsFeatureToggle)
    : IHandleCommand<ModifyPlatformHubGitHubAppConnectionCommand, ModifyPlatformHubGitHubAppConnectionResponse>
{
    public async Task<ModifyPlatformHubGitHubAppConnectionResponse> Handle(
        ModifyPlatformHubGitHubAppConnectionCommand command, CancellationToken cancellationToken)
    {
        // The license check runs before the toggle is read, so it applies even when the toggle is
        // off.
        processTemplatesLicenseChecker.CheckProcessTemplates();
        if (!await platformHubGitHubConnectionsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        // Repository ids are passed first and the id second, following the service's parameter
        // order rather than the command's constructor order.
        await modifyGitHubAppService.ModifyConnection(command.RepositoryIds, command.Id, cancellationToken);

        return new ModifyPlatformHubGitHubAppConnectionResponse();
    }
}
