/*
 * Returns the resource for the user making the request. It looks up the user record by the current
 * principal's id and maps it to a UserResource.
 */
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users
{
    public class GetCurrentUserRequestHandler : IHandleRequest<GetCurrentUserRequest, GetCurrentUserResponse>
    {
        /// <summary>
        /// Source of the caller's identity. Its Id is converted to a UserId for the lookup.
        /// </summary>
        private readonly IOctopusPrincipalInternal octopusPrincipal;
        private readonly IReadOnlyDocumentStore<User, UserId> usersDocumentStore;
        private readonly ICreateUserResourceFromUser userResourceCreator;

        public GetCurrentUserRequestHandler(
            IOctopusPrincipalInternal octopusPrincipal,
            IReadOnlyDocumentStore<User, UserId> usersDocumentStore,
           
            ICreateUserResourceFromUser userResourceCreator
           )
        {
            this.octopusPrincipal = octopusPrincipal;
            this.usersDocumentStore = usersDocumentStore;
            
            this.userResourceCreator = userResourceCreator;
        }

        public async Task<GetCurrentUserResponse> Handle(GetCurrentUserRequest request, CancellationToken cancellationToken)
        {
            // The fetched user goes straight to the mapper; what happens when no user exists for
            // the principal depends on GetAsync.
            var user = await usersDocumentStore.GetAsync(octopusPrincipal.Id.ToUserId(), cancellationToken);
            return new GetCurrentUserResponse(userResourceCreator.Create(user));
        }
    }
}
