/*
 * Loads one team read model by its id and returns it mapped to a team resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.TeamMappings;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Teams;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Teams
{
    public class GetTeamByIdRequestHandler : IHandleRequest<GetTeamByIdRequest, GetTeamByIdResponse>
    {
        readonly IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore;
        
        public GetTeamByIdRequestHandler(IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore)
        {
            this.teamDocumentStore = teamDocumentStore;
        }

        public async Task<GetTeamByIdResponse> Handle(GetTeamByIdRequest request, CancellationToken cancellationToken)
        {
            // The request's id goes straight to the store. The loaded read model is converted with
            // the same ToTeamResource mapping the other team queries here use.
            var team = await teamDocumentStore.GetAsync(request.Id, cancellationToken);
            return new GetTeamByIdResponse(
                team.ToTeamResource()
            );
        }
    }
}
