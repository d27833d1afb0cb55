/*
 * Builds the configuration view of a user's permission set. The service supplies space and system
 * permissions, teams and completeness flags, and the handler copies them into a resource with
 * links. It differs from the plain permissions handler only in the service method it calls and in
 * the self link, which points at the configuration route.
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

class GetUserPermissionConfigurationRequestHandler : IHandleRequest<GetUserPermissionConfigurationRequest, GetUserPermissionConfigurationResponse>
{
    readonly IUserPermissionService userPermissionService;

    public GetUserPermissionConfigurationRequestHandler(IUserPermissionService userPermissionService)
    {
        this.userPermissionService = userPermissionService;
    }

    public async Task<GetUserPermissionConfigurationResponse> Handle(GetUserPermissionConfigurationRequest request, CancellationToken cancellationToken)
    {
        // As in the export handler, this keeps the async signature over synchronous work.
        await Task.CompletedTask;

        var id = request.Id;
        var userPermissions = userPermissionService.GetUserPermissionsConfiguration(id);

        var permissionsRoutes = Route.Api.ForMixed().UserPermissions;

        // The resource id prefixes the user id's string form with "userpermissionsets-". The Self
        // and Export links fill the id into partial route templates. The User link resolves the
        // system users route with the same id, so it names the user whose permissions these are.
        return new GetUserPermissionConfigurationResponse(new UserPermissionSetResource
            {
                Id = $"userpermissionsets-{id}",
                SpacePermissions = userPermissions.SpacePermissions,
                SystemPermissions = userPermissions.SystemPermissions,
                IsTeamsComplete = userPermissions.IsTeamsComplete,
                IsPermissionsComplete = userPermissions.IsPermissionsComplete,
                Teams = userPermissions.Teams,
                Links = LinkCollection
                    .Self(UrlTemplate.ResolvePartial(permissionsRoutes.Configuration, new { id }))
                    .Add("Export", UrlTemplate.ResolvePartial(permissionsRoutes.Export, new { id }))
                    .Add("User", UrlTemplate.Resolve(Route.Api.ForSystem().Users.Get, new { id }, false))
            }
        );
    }
}
