/*
 * Handles DELETE tenants/{id} by handing the bound DeleteTenantCommand to the mediator; nothing
 * from the mediator's result is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class DeleteTenantController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteTenantController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("tenants/{id}")]
        public async Task DeleteTenant(DeleteTenantCommand command, CancellationToken cancellationToken)
        {
            // Awaiting lets a failure from the command handler leave the action. Because the
            // action returns no value, the response carries no body.
            await mediator.Do(command, cancellationToken);
        }
    }
}
