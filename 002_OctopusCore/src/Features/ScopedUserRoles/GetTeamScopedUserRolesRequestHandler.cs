/*
 * Lists the scoped user roles that belong to one team, one page at a time. The team is loaded
 * first, and its space decides which partitions the query can see. Roles whose TeamId matches that
 * team are then read through that query context, ordered by space, and returned as a paginated
 * collection of resources.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScopedUserRoles.Mapping;
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles;

internal class GetTeamScopedUserRolesRequestHandler : IHandleRequest<GetTeamScopedUserRolesRequest, GetTeamScopedUserRolesResponse>
{
    /// <summary>
    /// Awaited inside Handle to obtain the executor that builds the partition-limited query
    /// context.
    /// </summary>
    readonly AsyncLazy<IOctopusQueryExecutor> queryExecutorLazy;
    readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;
    readonly IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore;

    public GetTeamScopedUserRolesRequestHandler(AsyncLazy<IOctopusQueryExecutor> queryExecutorLazy, IReadOnlyDocumentStore<Team, string> teamDocumentStore, IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore)
    {
        this.queryExecutorLazy = queryExecutorLazy;
        this.teamDocumentStore = teamDocumentStore;
        this.scopedUserRoleDocumentStore = scopedUserRoleDocumentStore;
    }

    public async Task<GetTeamScopedUserRolesResponse> Handle(GetTeamScopedUserRolesRequest request, CancellationToken cancellationToken)
    {
        // The team must be loaded before querying because both its space and its id shape the role
        // query.
        var team = await teamDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        var queryExecutor = await queryExecutorLazy.Value(cancellationToken);
        // A team in a space sees roles from that space plus the system partition, while a team
        // with no space sees roles from all partitions.
        var queryContext = team.SpaceId != null 
            ? queryExecutor.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(team.SpaceId).AddSystem())
            : queryExecutor.ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

        var (skip, take) = request.GetPaginationValues();
        var (foundResults, totalTask) = await scopedUserRoleDocumentStore.WithQueryContext(queryContext.QueryContext)
            .Query()
            .Where(i => i.TeamId == team.Id)
            .OrderBy(i => i.SpaceId)
            .ToListWithCountAsync(skip, take, cancellationToken);

        return new GetTeamScopedUserRolesResponse(
            foundResults
                .Select(s => s.ToScopedUserRoleResource())
                .ToPaginatedCollection(
                    Route.Api.ForMixed().Teams.GetScopedUserRoles,
                    skip, take, totalTask,
                    new { id = request.Id.Value }));
    }
}
