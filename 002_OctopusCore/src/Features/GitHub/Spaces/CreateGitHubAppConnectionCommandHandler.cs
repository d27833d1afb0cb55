/*
 * A mediator handler that creates a space-scoped GitHub app connection. It passes the command's
 * repository ids and installation id to the generic create service, along with a factory that
 * builds a SpaceGitHubAppConnection.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class CreateGitHubAppConnectionCommandHandler : IHandleCommand<CreateGitHubAppConnectionCommand, GitHubAppConnectionId>
{
    ICreateGitHubAppConnectionService<SpaceGitHubAppConnection> service;

    public CreateGitHubAppConnectionCommandHandler(ICreateGitHubAppConnectionService<SpaceGitHubAppConnection> createGitHubAppConnectionService)
    {
        service = createGitHubAppConnectionService;
    }

    public async Task<GitHubAppConnectionId> Handle(CreateGitHubAppConnectionCommand command, CancellationToken cancellationToken)
    {
        // The service supplies the new id, the external id and the installation id to the lambda.
        // The lambda captures command.SpaceId, which is the only value this handler adds. The
        // connection id returned by the service is passed straight back.
        return await service.CreateConnection(command.RepositoryIds,
                                              command.InstallationId,
                                              (id, externalId, installationId) => new SpaceGitHubAppConnection(id, command.SpaceId, externalId, installationId),
                                              cancellationToken);
    }
}
