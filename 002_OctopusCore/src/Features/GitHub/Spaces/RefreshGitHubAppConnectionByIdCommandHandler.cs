/*
 * Handles the mediator command that refreshes a space GitHub App connection by id. It delegates
 * entirely to the refresh service and returns an empty response once that call completes, with no
 * feature gate applied here.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class RefreshGitHubAppConnectionByIdCommandHandler(IRefreshGitHubAppConnectionByIdService<SpaceGitHubAppConnection> refreshGitHubAppConnectionByIdService)
    : IHandleCommand<RefreshGitHubAppConnectionByIdCommand, RefreshGitHubAppConnectionByIdResponse>
{
    public async Task<RefreshGitHubAppConnectionByIdResponse> Handle(RefreshGitHubAppConnectionByIdCommand command, CancellationToken cancellationToken)
    {
        await refreshGitHubAppConnectionByIdService.RefreshConnection(command.Id, cancellationToken);

        return new RefreshGitHubAppConnectionByIdResponse();
    }
}
