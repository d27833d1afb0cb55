/*
 * Loads a single scoped user role by id and returns it mapped to its resource form.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScopedUserRoles.Mapping;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ScopedUserRoles
{
    public class GetScopedUserRoleByIdRequestHandler : IHandleRequest<GetScopedUserRoleByIdRequest, GetScopedUserRoleByIdResponse>
    {
        readonly IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRolesDocumentStore;

        public GetScopedUserRoleByIdRequestHandler(IReadOnlyDocumentStore<ScopedUserRole, string> scopedUserRolesDocumentStore)
        {
            this.scopedUserRolesDocumentStore = scopedUserRolesDocumentStore;
        }

        public async Task<GetScopedUserRoleByIdResponse> Handle(GetScopedUserRoleByIdRequest request, CancellationToken cancellationToken)
        {
            // The id's underlying Value is the document key; this handler only reads through a
            // read-only store and never changes data.
            var get = await scopedUserRolesDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            return new GetScopedUserRoleByIdResponse(get.ToScopedUserRoleResource());
        }
    }
}
