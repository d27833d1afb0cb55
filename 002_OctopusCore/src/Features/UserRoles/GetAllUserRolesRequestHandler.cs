/*
 * Returns every user role as a resource: the whole set is read through the full-table cache, each
 * role is mapped with the resource creator, and the results are sorted by resource Name into an
 * array.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserRoles.Mapping;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.UserRoles
{
    public class GetAllUserRolesRequestHandler : IHandleRequest<GetAllUserRolesRequest, GetAllUserRolesResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Users.UserRole, string> userRoleDocumentStore;
        readonly ICreateUserRoleResourceFromUserRole userRoleResourceCreator;

        public GetAllUserRolesRequestHandler(IReadOnlyDocumentStore<Model.Users.UserRole, string> userRoleDocumentStore,
            ICreateUserRoleResourceFromUserRole userRoleResourceCreator)
        {
            this.userRoleDocumentStore = userRoleDocumentStore;
            this.userRoleResourceCreator = userRoleResourceCreator;
        }

        public async Task<GetAllUserRolesResponse> Handle(GetAllUserRolesRequest request, CancellationToken cancellationToken)
        {
            // Sorting happens after mapping, on the resource Name with the default string
            // comparer; an empty store yields an empty array.
            return new GetAllUserRolesResponse((await userRoleDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken)).Select(u => userRoleResourceCreator.Create(u)).OrderBy(a => a.Name).ToArray());
        }
    }
}
