/*
 * Handles the recover command by passing the connection id and repository ids to the recovery
 * service, then returning an empty response.
 */
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class RecoverPlatformHubGitHubAppConnectionCommandHandler(
    IRecoverGitHubAppConnectionService<Model.GitHub.PlatformHub.PlatformHubGitHubAppConnection>
        recoverGitHubAppConnectionService)
    : IHandleCommand<RecoverPlatformHubGitHubAppConnectionCommand,
        RecoverPlatformHubGitHubAppConnectionResponse>
{
    public async Task<RecoverPlatformHubGitHubAppConnectionResponse> Handle(RecoverPlatformHubGitHubAppConnectionCommand command, CancellationToken cancellationToken)
    {
        // Here the id comes first and the repository ids second, the reverse of the modify service
        // call.
        await recoverGitHubAppConnectionService.RecoverConnection(command.Id, command.RepositoryIds, cancellationToken);

        return new RecoverPlatformHubGitHubAppConnectionResponse();
    }
}
