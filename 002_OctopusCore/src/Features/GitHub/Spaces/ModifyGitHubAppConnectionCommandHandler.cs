/*
 * Handles the mediator command that changes which repositories a space GitHub App connection
 * covers. It passes the repository ids and connection id to the modify service and returns an
 * empty response; this handler itself checks no toggle or license.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class ModifyGitHubAppConnectionCommandHandler(IModifyGitHubAppConnectionService<SpaceGitHubAppConnection> modifyGitHubAppConnectionService)
    : IHandleCommand<ModifyGitHubAppConnectionCommand, ModifyGitHubAppConnectionResponse>
{
    public async Task<ModifyGitHubAppConnectionResponse> Handle(ModifyGitHubAppConnectionCommand command, CancellationToken cancellationToken)
    {
        await modifyGitHubAppConnectionService.ModifyConnection(command.RepositoryIds, command.Id, cancellationToken);

        return new ModifyGitHubAppConnectionResponse();
    }
}
