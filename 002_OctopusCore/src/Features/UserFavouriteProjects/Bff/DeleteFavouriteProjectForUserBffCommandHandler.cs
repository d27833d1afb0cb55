/*
 * Removes the current user's favourite entry for one project. The handler queries the favourite
 * store for a record that matches both the principal's user id and the requested project id. It
 * takes the single match through SingleAsync, removes it, and returns an empty response that
 * carries no data.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff
{
    class DeleteFavouriteProjectForUserBffCommandHandler : IHandleCommand<DeleteFavouriteProjectForUserBffCommand, DeleteFavouriteProjectForUserBffResponse>
    {
        private readonly IDocumentStore<UserFavouriteProject, UserFavouriteProjectId> userFavouriteProjectsStore;
        private readonly IOctopusPrincipalInternal octopusPrincipal;

        public DeleteFavouriteProjectForUserBffCommandHandler(IDocumentStore<UserFavouriteProject, UserFavouriteProjectId> userFavouriteProjectsStore, IOctopusPrincipalInternal octopusPrincipal)
        {
            this.userFavouriteProjectsStore = userFavouriteProjectsStore;
            this.octopusPrincipal = octopusPrincipal;
        }
        
        public async Task<DeleteFavouriteProjectForUserBffResponse> Handle(DeleteFavouriteProjectForUserBffCommand request, CancellationToken cancellationToken)
        {
            // Filtering on the caller's own user id means a favourite that another user holds for
            // the same project is never matched or removed.
            var favouriteProjectEntity = await userFavouriteProjectsStore.Query().Where(x => x.UserId == octopusPrincipal.Id.ToUserId() && x.ProjectId == request.ProjectId).SingleAsync(cancellationToken);
            
            await userFavouriteProjectsStore.Remove(favouriteProjectEntity, cancellationToken, true);
            
            return new DeleteFavouriteProjectForUserBffResponse();
        }
    }
}
