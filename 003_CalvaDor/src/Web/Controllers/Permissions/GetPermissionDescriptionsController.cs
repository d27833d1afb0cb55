/*
 * Lists the descriptions of every permission at system scope by asking the mediator and returning
 * only part of its answer.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Permissions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Security.Roles;

namespace CalvaDor.Web.Controllers.Permissions;

public class GetPermissionDescriptionsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPermissionDescriptionsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("permissions/all")]
    public async Task<Dictionary<Permission, PermissionDescription>> GetPermissionDescriptions(GetPermissionDescriptionsRequest request, CancellationToken cancellationToken)
    {
        // Unwraps the response and returns just its Descriptions dictionary, keyed by Permission.
        // The body is therefore that map, not the response wrapper.
        return (await mediator.Request(request, cancellationToken)).Descriptions;
    }
}
