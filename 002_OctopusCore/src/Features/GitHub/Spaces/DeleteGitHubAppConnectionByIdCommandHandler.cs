/*
 * A mediator handler that deletes a space GitHub app connection. It forwards the command's id to
 * the generic delete service for SpaceGitHubAppConnection.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class DeleteGitHubAppConnectionByIdCommandHandler : IHandleCommand<DeleteGitHubAppConnectionByIdCommand, DeleteGitHubAppConnectionByIdResponse>
{
    private IDeleteGitHubAppConnectionByIdService<SpaceGitHubAppConnection> service;

    public DeleteGitHubAppConnectionByIdCommandHandler(IDeleteGitHubAppConnectionByIdService<SpaceGitHubAppConnection> deleteGitHubAppConnectionByIdService)
    {
        this.service = deleteGitHubAppConnectionByIdService;
    }

    public async Task<DeleteGitHubAppConnectionByIdResponse> Handle(DeleteGitHubAppConnectionByIdCommand command, CancellationToken cancellationToken)
    {
        // The empty response is returned only after the awaited delete finishes. Any exception
        // from the service reaches the caller instead.
        await service.DeleteConnectionById(command.Id, cancellationToken);
        return new DeleteGitHubAppConnectionByIdResponse();
    }
}
