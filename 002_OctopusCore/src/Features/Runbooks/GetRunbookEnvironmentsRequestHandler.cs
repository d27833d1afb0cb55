using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Features.Environments.MessageContracts;

namespace Octopus.Core.Features.Runbooks;

/// <summary>
/// Legacy endpoints that return only static environments, built on top of the V2 handlers.
/// </summary>
public class GetRunbookEnvironmentsRequestHandler(
    IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
    IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectDocumentStore,
    IMediator mediator)
    :
        IHandleRequest<GetRunbookEnvironmentsInDatabaseRequest, GetRunbookEnvironmentsInDatabaseResponse>,
        IHandleRequest<GetRunbookEnvironmentsInGitRequest, GetRunbookEnvironmentsInGitResponse>
{
    public async Task<GetRunbookEnvironmentsInDatabaseResponse> Handle(GetRunbookEnvironmentsInDatabaseRequest request, CancellationToken cancellationToken)
    {
        // Older callers may omit the project, so it is taken from the stored runbook; the request
        // object is mutated before being forwarded.
        if (request.ProjectId == null)
        {
            var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(request.Id.Value), cancellationToken);
            request.ProjectId = runbook.ProjectId;
        }

        var getEnvsRequestV2 = new GetRunbookEnvironmentsInDatabaseRequestV2(request.SpaceId, request.ProjectId, request.Id);
        var response = await mediator.Request(getEnvsRequestV2, cancellationToken);

        // Cast the envs to Static - this was previous behaviour because Runbook environments could only refer to static envs.
        // The contract for this endpoint was defined when Runbooks could only use static envs, hence we retain that behaviour for backward compatibility.
        return new GetRunbookEnvironmentsInDatabaseResponse(response.Environments
            .OfType<StaticEnvironmentV2Resource>()
            .Select(e => e.ToEnvironmentResource())
            .ToArray());
    }

    /// <summary>
    /// Unlike the database path, the project id is passed through as given, with no lookup to fill
    /// it in.
    /// </summary>
    public async Task<GetRunbookEnvironmentsInGitResponse> Handle(GetRunbookEnvironmentsInGitRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(
            new GetRunbookEnvironmentsInGitRequestV2(request.SpaceId, request.ProjectId, request.GitRef, request.Id), cancellationToken);

        // Cast the envs to Static - this was previous behaviour because Runbook environments could only refer to static envs.
        // The contract for this endpoint was defined when Runbooks could only use static envs, hence we retain that behaviour for backward compatibility.
        return new GetRunbookEnvironmentsInGitResponse(
            response.Environments
                .OfType<StaticEnvironmentV2Resource>()
                .Select(e => e.ToEnvironmentResource())
                .ToArray());
    }
}
