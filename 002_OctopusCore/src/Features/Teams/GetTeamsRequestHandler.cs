/*
 * Returns one page of team resources, optionally filtered by ids and partial name and ordered by
 * name. The page carries the total count and links built for the mixed Teams index route.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.TeamMappings;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;

namespace Octopus.Core.Features.Teams
{
    public class GetTeamsRequestHandler : IHandleRequest<GetTeamsRequest, GetTeamsResponse>
    {
        readonly IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore;

        public GetTeamsRequestHandler(IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore)
        {
            this.teamDocumentStore = teamDocumentStore;
        }

        public async Task<GetTeamsResponse> Handle(GetTeamsRequest request, CancellationToken cancellationToken)
        {
            // Skip and take come from the request through GetPaginationValues, called with 0 and
            // 30.
            var (skip, take) = request.GetPaginationValues(0, 30);
            
            // Both filters and the name ordering are applied before ToListWithCountAsync. This
            // makes teams the requested slice of the ordered matches, while totalResults comes
            // from the same filtered query.
            var (teams, totalResults) = await teamDocumentStore.Query()
                .FilterByIds(request.Ids.Select(id => id.Value).ToArray())
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(skip, take, cancellationToken);

            // Skip, take, total and the request are passed along so the collection's paging links
            // are built on the Teams index route.
            return new GetTeamsResponse(
                teams.Select(t => t.ToTeamResource())
                    .ToPaginatedCollection(Route.Api.ForMixed().Teams.Index, skip, take, totalResults, request)
            );
        }
    }
}
