/*
 * Lists the current user's favourite projects as summaries. Handle queries the favourite records
 * whose UserId equals the calling principal's id and collects their project ids. It then loads
 * those projects in one GetManyAsync call and maps each to a ProjectSummary, which carries its
 * logo link. The user whose favourites are read comes from the injected principal.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts;
using Octopus.Core.Features.UserFavouriteProjects.Bff.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff
{
    internal class GetFavouriteProjectsForUserBffRequestHandler :
        IHandleRequest<GetFavouriteProjectsForUserBffRequest, GetFavouriteProjectsForUserBffResponse>
    {
        readonly IReadOnlyDocumentStore<UserFavouriteProject, UserFavouriteProjectId> userFavouriteProjectsStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        /// <summary>
        /// Supplies the caller's id; ToUserId converts it to the form stored on favourite records
        /// so the query can compare them.
        /// </summary>
        readonly IOctopusPrincipalInternal octopusPrincipal;
        public GetFavouriteProjectsForUserBffRequestHandler(IReadOnlyDocumentStore<UserFavouriteProject, UserFavouriteProjectId> userFavouriteProjectsStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IOctopusPrincipalInternal octopusPrincipal)
        {
            this.userFavouriteProjectsStore = userFavouriteProjectsStore;
            this.projectDocumentStore = projectDocumentStore;
            this.octopusPrincipal = octopusPrincipal;
        }

        public async Task<GetFavouriteProjectsForUserBffResponse> Handle(GetFavouriteProjectsForUserBffRequest request, CancellationToken cancellationToken)
        {
            var favouriteProjects = await userFavouriteProjectsStore.Query().Where(x => x.UserId == octopusPrincipal.Id.ToUserId()).ToListAsync(cancellationToken);
            // ProjectId.Value unwraps the typed id to the string key that the project store is
            // keyed by.
            var favouriteProjectIds = favouriteProjects.Select(x => x.ProjectId.Value).ToList();
            var projects = await projectDocumentStore.GetManyAsync(favouriteProjectIds, cancellationToken);
            // Each loaded project becomes one summary, so the array holds as many entries as
            // GetManyAsync returned.
            return new GetFavouriteProjectsForUserBffResponse(projects.Select(p => p.ToProjectSummary()).ToArray());
        }
    }
}
