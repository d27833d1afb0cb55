/*
 * Handles the mediator command that recovers a space GitHub App connection. It passes the
 * connection id and repository ids to the recover service and returns an empty response, running
 * no toggle or license check itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class RecoverGitHubAppConnectionCommandHandler(IRecoverGitHubAppConnectionService<SpaceGitHubAppConnection> recoverGitHubAppConnectionService)
    : IHandleCommand<RecoverGitHubAppConnectionCommand, RecoverGitHubAppConnectionResponse>
{
    public async Task<RecoverGitHubAppConnectionResponse> Handle(RecoverGitHubAppConnectionCommand command, CancellationToken cancellationToken)
    {
        // Here the id comes first and the repository ids second, the reverse of the modify service
        // call.
        await recoverGitHubAppConnectionService.RecoverConnection(command.Id, command.RepositoryIds, cancellationToken);

        return new RecoverGitHubAppConnectionResponse();
    }
}
