/*
 * Looks up one runbook by name within a named project, either from the database store or at a Git
 * ref. The plain V1 request simply forwards to the database path through the mediator. Both paths
 * first fetch the project through the mediator. The database path rejects projects whose runbooks
 * have been converted to Git, while the Git path resolves the ref before querying. Name matching
 * differs: the database query uses equality and SingleOrDefault, and the Git path matches ignoring
 * case and rejects both zero and multiple matches.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks;

public class GetRunbookByNameRequestV1Handler(
    IMediator mediator,
    IReadOnlyDocumentStore<Runbook, RunbookIdentifier> dbRunbooks,
    IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> gitRunbooks,
    IGitRefResolver gitRefResolver,
    ICanonicalTagNameMapper canonicalTagNameMapper)
    :
        IHandleRequest<GetRunbookByNameRequestV1, GetRunbookByNameResponseV1>,
        IHandleRequest<GetRunbookByNameInDatabaseRequestV1, GetRunbookByNameInDatabaseResponseV1>,
        IHandleRequest<GetRunbookByNameInGitRequestV1, GetRunbookByNameInGitResponseV1>
{
    public async Task<GetRunbookByNameResponseV1> Handle(GetRunbookByNameRequestV1 request, CancellationToken cancellationToken)
    {
        // This path always goes to the database handler, so a project with runbooks in Git gets
        // the DomainException below instead of a Git lookup.
        var response = await mediator.Request(new GetRunbookByNameInDatabaseRequestV1(request.OwnerName, request.Name), cancellationToken);
        return new GetRunbookByNameResponseV1(response.Resource);
    }

    public async Task<GetRunbookByNameInDatabaseResponseV1> Handle(GetRunbookByNameInDatabaseRequestV1 request, CancellationToken cancellationToken)
    {
        var getProjectResponse = await mediator.Request(new GetProjectByNameRequest(request.OwnerName), cancellationToken);
        var project = getProjectResponse.Resource;

        // The cast gives null for non-Git persistence settings, and the null-conditional then
        // skips the check, so database-only projects pass straight through.
        var persistenceSettings = project.PersistenceSettings as GitPersistenceSettingsResource;
        if (persistenceSettings?.ConversionState is { RunbooksAreInGit: true })
            throw new DomainException("Received a request for a version-controlled resource on a non-version control route. To access this resource, include a Git ref in the route.");

        var nameValue = request.Name.Value;
        // Matches are listed first and then reduced in memory; if two runbooks share the name in
        // one project, SingleOrDefault throws instead of picking one.
        var runbook = (await dbRunbooks.Query()
            .Where(p => p.ProjectId == project.Id.ToProjectId() && p.Name == nameValue)
            .ToListAsync(cancellationToken))
            .SingleOrDefault();

        if (runbook == null)
        {
            throw new EntityNotFoundException($"Runbook named '{request.Name}' within project '{project.Name}' was not found.")
                .WithEntityType<Runbook>()
                .WithEntityName<RunbookName>(request.Name);
        }

        return new GetRunbookByNameInDatabaseResponseV1(runbook.ToRunbookResource(canonicalTagNameMapper));
    }

    public async Task<GetRunbookByNameInGitResponseV1> Handle(GetRunbookByNameInGitRequestV1 request, CancellationToken cancellationToken)
    {
        var project = await mediator.Request(new GetProjectByNameRequest(request.OwnerName), cancellationToken);
        // The resolved ref is used both for the query and in the error messages below, so those
        // messages show the resolved value.
        var resolvedGitRef = await gitRefResolver.Resolve(project.Resource.Id.ToProjectId(), request.GitRef, cancellationToken);

        var nameValue = request.Name.Value;
        // Every runbook at that ref for the project is loaded and then filtered in memory ignoring
        // case, so "Deploy" and "deploy" both match.
        var runbooks = (await gitRunbooks.QueryAsync(project.Resource.Id.ToProjectId(), resolvedGitRef, cancellationToken))
            .Where(r => r.Name.EqualsIgnoreCase(nameValue))
            .ToList();

        if (runbooks.Count == 0)
        {
            throw new EntityNotFoundException($"Runbook named '{request.Name}' within project '{project.Resource.Name}' was not found for Git reference '{resolvedGitRef.Value}'.")
                .WithEntityType<Runbook>()
                .WithEntityName<RunbookName>(request.Name);
        }

        // An ambiguous name is also reported as EntityNotFoundException, so callers handle it the
        // same way as a missing runbook.
        if (runbooks.Count > 1)
        {
            throw new EntityNotFoundException($"Multiple runbooks named '{request.Name}' within project '{project.Resource.Name}' were found for Git reference '{resolvedGitRef.Value}'.")
                .WithEntityType<Runbook>()
                .WithEntityName<RunbookName>(request.Name);
        }

        // At this point exactly one match remains.
        return new GetRunbookByNameInGitResponseV1(runbooks.First().ToRunbookResource(canonicalTagNameMapper));
    }
}
