/*
 * Lists SCIM groups by querying the team store directly. The query starts from teams with no
 * space, applies the SCIM filter, drops the everyone team, sorts by name and fetches one page
 * together with the total count. Each team on the page is then mapped to a SCIM group, with
 * members only when the request asks for them.
 */
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Scim._2._0.Filtering;
using Octopus.Core.Persistence;
using MetricsScimApiMetricCollector = Octopus.Core.Features.Scim.Metrics.IScimApiMetricCollector;

namespace Octopus.Core.Features.Scim._2._0;

internal class GetGroupsCommandHandler : ScimHandleCommand<GetGroupsCommand, GetGroupsResponse>
{
    readonly MetricsScimApiMetricCollector apiMetricCollector;
    readonly IReadOnlyDocumentStore<Team, string> teamDocumentStore;

    public GetGroupsCommandHandler(IReadOnlyDocumentStore<Team, string> teamDocumentStore, IScimProviderConfiguration scimProviderConfiguration, MetricsScimApiMetricCollector apiMetricCollector) : base(scimProviderConfiguration)
    {
        this.apiMetricCollector = apiMetricCollector;
        this.teamDocumentStore = teamDocumentStore;
    }

    public override async Task<GetGroupsResponse> HandleCore(GetGroupsCommand request, CancellationToken cancellationToken)
    {
        apiMetricCollector.IncrementGetRequestCount();

        var getGroupsResponse = new GetGroupsResponse();

        // Tracking is off because the teams are only read. Only teams whose SpaceId is null are
        // considered.
        var queryBuilder = teamDocumentStore.Query()
            .AsNoTracking()
            .AsSplitQuery()
            .Where(x => x.SpaceId == null);
        // The filter is applied before paging, so the total count covers only the teams that match
        // it.
        queryBuilder = ScimFilterToLinqTranslator.ApplyFilter(queryBuilder, request.Filter, request.IdentityProvider);
        // The values 1 and 10 are passed as defaults. pageStart and pageSize drive the query,
        // while index is echoed back as StartIndex.
        var (index, pageStart, pageSize) = request.GetPaginationValues(1, 10);
        // The everyone team is excluded before counting, so it never appears in TotalResults.
        // Ordering by name comes before the page is taken, so each page is a slice of one name
        // order.
        var (queryResults, resultCount) = await queryBuilder
            .Where(team => team.Id != Team.EveryoneTeamId)
            .OrderBy(user => user.Name)
            .ToListWithCountAsync(pageStart, pageSize, cancellationToken);

        var includeMembers = request.IncludeMembers();

        getGroupsResponse.TotalResults = resultCount;
        getGroupsResponse.ItemsPerPage = pageSize;
        getGroupsResponse.StartIndex = index;
        getGroupsResponse.Resources = queryResults.Select(team => ToScimGroupWithId(team, includeMembers)).ToList();
        return getGroupsResponse;
    }

    /// <summary>
    /// Members are read only from a ConfigurableTeam. Any other Team type, or includeMembers being
    /// false, leaves Members null. The member ids are ordered by id.
    /// </summary>
    static ScimGroupWithId ToScimGroupWithId(Team team, bool includeMembers)
    {
        var teamMembers = includeMembers ? (team as ConfigurableTeam)?.TeamMembers : null;
        var members = teamMembers?
            .Select(member => new ScimUserWithIdOnly(member.UserId.Value))
            .OrderBy(member => member.Id)
            .ToList();
        var scimGroupWithId = new ScimGroupWithId(team.Id, team.Name) { Members = members };
        return scimGroupWithId;
    }
}
