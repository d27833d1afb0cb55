/*
 * Loads a single user role by id and maps it into the response with the shared resource creator.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.UserRoles.Mapping;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;


namespace Octopus.Core.Features.UserRoles
{
    public class GetUserRoleByIdRequestHandler : IHandleRequest<GetUserRoleByIdRequest, GetUserRoleByIdResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Users.UserRole, string> userRoleDocumentStore;
        readonly ICreateUserRoleResourceFromUserRole userRoleResourceCreator;

        public GetUserRoleByIdRequestHandler(IReadOnlyDocumentStore<Model.Users.UserRole, string> userRoleDocumentStore,
            ICreateUserRoleResourceFromUserRole userRoleResourceCreator)
        {
            this.userRoleDocumentStore = userRoleDocumentStore;
            this.userRoleResourceCreator = userRoleResourceCreator;
        }

        public async Task<GetUserRoleByIdResponse> Handle(GetUserRoleByIdRequest request, CancellationToken cancellationToken)
        {
            // The store is keyed by string, so the typed id from the request is unwrapped with
            // Value before the lookup, and the loaded role goes to Create as returned.
            var userRole = await userRoleDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            return new GetUserRoleByIdResponse(userRoleResourceCreator.Create(userRole));
        }
    }
}
