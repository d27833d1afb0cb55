/*
 * Returns the permission configuration for the user id in the route. The mediator's response is
 * unwrapped to its Resource, so callers get the UserPermissionSetResource alone.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserPermissions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserPermissions;

public class GetUserPermissionConfigurationController : MixedScopedApiController
{
    readonly IMediator mediator;

    public GetUserPermissionConfigurationController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("users/{id}/permissions/configuration")]
    public async Task<UserPermissionSetResource> GetUserPermissionConfiguration(GetUserPermissionConfigurationRequest request, CancellationToken cancellationToken)
    {
        var result = await mediator.Request(request, cancellationToken);
        // Only Resource leaves the action; any other members of the mediator's response are
        // dropped.
        return result.Resource;
    }
}
