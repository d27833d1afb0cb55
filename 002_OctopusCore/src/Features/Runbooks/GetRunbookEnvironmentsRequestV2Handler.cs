/*
 * Returns the environments a runbook can target, mapped to base V2 environment resources, for
 * runbooks stored either in the database or in Git. Each handler loads the project by id and calls
 * a guard that throws when the route does not match where that project keeps its runbooks. It then
 * builds the matching kind of runbook id and asks the runbook service for all environments.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Runbooks;

public class GetRunbookEnvironmentsRequestV2Handler(
    IRunbookService runbookService,
    IGitRefResolver gitRefResolver,
    IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    :
        IHandleRequest<GetRunbookEnvironmentsInDatabaseRequestV2, GetRunbookEnvironmentsInDatabaseResponseV2>,
        IHandleRequest<GetRunbookEnvironmentsInGitRequestV2, GetRunbookEnvironmentsInGitResponseV2>
{
    public async Task<GetRunbookEnvironmentsInDatabaseResponseV2> Handle(GetRunbookEnvironmentsInDatabaseRequestV2 request, CancellationToken cancellationToken)
    {
        var projectPersistence = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // The guard runs before the runbook id is built, so a project whose runbooks are in Git
        // never reaches the database lookup.
        projectPersistence.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

        var runbookDatabaseId = new RunbookDatabaseId(request.Id.Value);
        var environments = await runbookService.GetAllEnvironmentsForRunbook(runbookDatabaseId, cancellationToken);

        return new GetRunbookEnvironmentsInDatabaseResponseV2(environments.Select(e => e.ToBaseEnvironmentV2Resource()).ToArray());
    }

    public async Task<GetRunbookEnvironmentsInGitResponseV2> Handle(GetRunbookEnvironmentsInGitRequestV2 request, CancellationToken cancellationToken)
    {
        var projectPersistence = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        projectPersistence.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();

        // The ref is resolved before the id is built, so the RunbookGitId carries the resolved ref
        // and not the raw one from the request.
        var resolvedGitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        var runbookGitId = new RunbookGitId(request.ProjectId, resolvedGitRef, request.Id.Value);
        var environments = await runbookService.GetAllEnvironmentsForRunbook(runbookGitId, cancellationToken);

        return new GetRunbookEnvironmentsInGitResponseV2(environments.Select(e => e.ToBaseEnvironmentV2Resource()).ToArray());
    }
}
