/*
 * Looks up the teams whose ids are in the request and returns only each one's typed id, name and
 * space id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.Teams;

internal class GetTeamsLookupBffRequestHandler(
    IReadOnlyDocumentStore<Team, string> teamDocumentStore)
    : IHandleRequest<GetTeamsLookupBffRequest, GetTeamsLookupBffResponse>
{
    public async Task<GetTeamsLookupBffResponse> Handle(GetTeamsLookupBffRequest request, CancellationToken cancellationToken)
    {
        // The projection into the response's Team record is part of the query, so just these three
        // values are read per team. The null-forgiving operators only silence nullability warnings
        // for the id and space.
        var teams = await teamDocumentStore.Query()
            .FilterByIds(request.Ids.Select(id => id.Value).ToArray())
            .Select(t => new GetTeamsLookupBffResponse.Team(
                t.Id.ToTeamId()!,
                new TeamName(t.Name),
                t.SpaceId!))
            .ToListAsync(cancellationToken);

        return new GetTeamsLookupBffResponse(teams);
    }
}
