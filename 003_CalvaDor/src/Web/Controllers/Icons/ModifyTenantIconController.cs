/*
 * Sets a tenant's icon. It passes the command to the mediator under the space-scoped base and
 * returns the mediator's response unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Icons.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Icons;

public class ModifyTenantIconController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ModifyTenantIconController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The tenantId segment in the route identifies the tenant whose icon is replaced.
    /// </summary>
    [HttpPost("tenants/{tenantId}/logo/icon")]
    public async Task<ModifyTenantIconResponse> ModifyTenantIcon(ModifyTenantIconCommand command, CancellationToken cancellationToken)
        => await mediator.Do<ModifyTenantIconCommand, ModifyTenantIconResponse>(command, cancellationToken);
}
