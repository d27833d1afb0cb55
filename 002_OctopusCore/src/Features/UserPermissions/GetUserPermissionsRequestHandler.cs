/*
 * Builds the standard view of a user's permission set from the permission service and wraps it in
 * a resource with self, export and user links. The self link uses the index route, which is where
 * it differs from the configuration handler.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.UserPermissions.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserPermissions;

class GetUserPermissionsRequestHandler : IHandleRequest<GetUserPermissionsRequest, GetUserPermissionsResponse>
{
    readonly IUserPermissionService userPermissionService;

    public GetUserPermissionsRequestHandler(IUserPermissionService userPermissionService)
    {
        this.userPermissionService = userPermissionService;
    }

    public async Task<GetUserPermissionsResponse> Handle(GetUserPermissionsRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var id = request.Id;
        // Unlike the configuration handler, this reads GetUserPermissions; everything mapped below
        // comes from that one result.
        var userPermissions = userPermissionService.GetUserPermissions(id);

        var permissionsRoutes = Route.Api.ForMixed().UserPermissions;

        // The Id and the Export and User links are built exactly as in the configuration handler,
        // so both views of the same user share an id and point to the same export.
        return new GetUserPermissionsResponse(new UserPermissionSetResource
            {
                Id = $"userpermissionsets-{id}",
                SpacePermissions = userPermissions.SpacePermissions,
                SystemPermissions = userPermissions.SystemPermissions,
                IsTeamsComplete = userPermissions.IsTeamsComplete,
                IsPermissionsComplete = userPermissions.IsPermissionsComplete,
                Teams = userPermissions.Teams,
                Links = LinkCollection
                    .Self(UrlTemplate.ResolvePartial(permissionsRoutes.Index, new { id }))
                    .Add("Export", UrlTemplate.ResolvePartial(permissionsRoutes.Export, new { id }))
                    .Add("User", UrlTemplate.Resolve(Route.Api.ForSystem().Users.Get, new { id }, false))
            }
        );
    }
}
