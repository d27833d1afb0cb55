/*
 * Returns every team read model, ordered by name and mapped to team resources, with no filtering
 * or paging.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.TeamMappings;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
    using System.Linq;
    using Octopus.Core.Features.Teams.MessageContracts;
    using Octopus.Core.Resources;

    namespace Octopus.Core.Features.Teams
    {
        internal class GetAllTeamsRequestHandler : IHandleRequest<GetAllTeamsRequest, GetAllTeamsResponse>
        {
            private readonly IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore;

            public GetAllTeamsRequestHandler(IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore)
            {
                this.teamDocumentStore = teamDocumentStore;
            }

            public async Task<GetAllTeamsResponse> Handle(GetAllTeamsRequest request, CancellationToken cancellationToken)
            {
                // Ordering by Name is part of the store query, applied before ToListAsync loads
                // the rows. The mapping with ToTeamResource then runs in memory over the loaded
                // list, so an empty store yields an empty list in the response.
                var teams = (await teamDocumentStore.Query()
                    .OrderBy(t => t.Name)
                    .ToListAsync(cancellationToken))
                    .Select(t => t.ToTeamResource()).ToList();
                return new GetAllTeamsResponse(teams);
            }
        }
    }
