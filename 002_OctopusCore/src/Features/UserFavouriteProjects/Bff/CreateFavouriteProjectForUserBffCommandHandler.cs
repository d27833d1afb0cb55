/*
 * Adds a project to the signed-in user's favourites and returns a summary of that project. The
 * handler loads the project, counts the favourites already stored for the current user and refuses
 * the request with a DomainException once five exist. Only after that check does it allocate an id
 * and store a new favourite record that links the space, the user and the project. The summary in
 * the response is built from the project loaded at the start, so no second read is needed after
 * the add.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserFavouriteProjects.Bff.Mapping;
using Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff
{
    class CreateFavouriteProjectForUserBffCommandHandler : IHandleCommand<CreateFavouriteProjectForUserBffCommand, CreateFavouriteProjectForUserBffResponse>
    {
        private readonly IDocumentStore<UserFavouriteProject, UserFavouriteProjectId> userFavouriteProjectsStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IOctopusPrincipalInternal octopusPrincipal;

        public CreateFavouriteProjectForUserBffCommandHandler(IDocumentStore<UserFavouriteProject, UserFavouriteProjectId> userFavouriteProjectsStore, IReadOnlyDocumentStore<Project, string> projectDocumentStore, IOctopusPrincipalInternal octopusPrincipal)
        {
            this.userFavouriteProjectsStore = userFavouriteProjectsStore;
            this.projectDocumentStore = projectDocumentStore;
            this.octopusPrincipal = octopusPrincipal;
        }
        
        public async Task<CreateFavouriteProjectForUserBffResponse> Handle(CreateFavouriteProjectForUserBffCommand request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            
            // limit to 5 favourite projects at any one time.
            // if this number is to change, please update the documentation.
            var favouriteProjectCount = await userFavouriteProjectsStore.Query().Where(x => x.UserId == octopusPrincipal.Id.ToUserId()).CountAsync(cancellationToken);
            // Worked example: a user with 4 favourites passes this check and ends with 5, while a
            // user with 5 throws here. Because the throw comes before AllocateId and Add, a
            // rejected request allocates no id and writes nothing.
            if (favouriteProjectCount >= 5)
            {
                throw new DomainException("You've reached the maximum number of favourite projects.");
            }
            
            // The user id is derived from the principal in the same way as in the count query
            // above, so the limit counts exactly the kind of record that this line creates.
            var favouriteProject = new UserFavouriteProject(await userFavouriteProjectsStore.AllocateId(cancellationToken), request.SpaceId, octopusPrincipal.Id.ToUserId(), request.ProjectId);
            await userFavouriteProjectsStore.Add(favouriteProject, cancellationToken);
            
            return new CreateFavouriteProjectForUserBffResponse(project.ToProjectSummary());
        }
    }
}
