/*
 * Returns the permissions for the user id in the route, sending the request to the mediator and
 * unwrapping Resource from its response in one expression.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserPermissions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserPermissions;

public class GetUserPermissionsController : MixedScopedApiController
{
    readonly IMediator mediator;

    public GetUserPermissionsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Shares the users/{id}/permissions prefix with the configuration and export routes; their
    /// extra trailing segments keep the templates distinct.
    /// </summary>
    [HttpGet("users/{id}/permissions")]
    public async Task<UserPermissionSetResource> GetUserPermissions(GetUserPermissionsRequest request, CancellationToken cancellationToken)
    {
        return (await mediator.Request(request, cancellationToken)).Resource;
    }
}
