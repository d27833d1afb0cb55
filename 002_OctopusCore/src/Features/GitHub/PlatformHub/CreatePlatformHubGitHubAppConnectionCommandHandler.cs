/*
 * Handles the mediator command that creates a platform hub GitHub App connection and returns its
 * new id. It runs the process templates license check first. While the platform hub connections
 * toggle is off, it answers with a not-found error. Only then does it hand the work to the shared
 * creation service.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub.PlatformHub;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class CreatePlatformHubGitHubAppConnectionCommandHandler(PlatformHubGitHubConnectionsFeatureToggle platformHubGitHubConnectionsFeatureToggle, ICreateGitHubAppConnectionService<PlatformHubGitHubAppConnection> createGitHubAppConnectionService, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    : IHandleCommand<CreatePlatformHubGitHubAppConnectionCommand, GitHubAppConnectionId>
{
    public async Task<GitHubAppConnectionId> Handle(CreatePlatformHubGitHubAppConnectionCommand command, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        
        // An unavailable feature is reported as not found, so the endpoint looks absent rather
        // than forbidden.
        if (!await platformHubGitHubConnectionsFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException();

        // The factory lambda lets the generic service build the platform hub connection type from
        // the id, external id and installation id it supplies.
        return await createGitHubAppConnectionService.CreateConnection(command.RepositoryIds, command.InstallationId, (id, externalId, installationId) => new PlatformHubGitHubAppConnection(id, externalId, installationId), cancellationToken);
    }
}
