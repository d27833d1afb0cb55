/*
 * Accepts POST or PUT on tenants/{id}/logo with a multipart form body. It passes the bound command
 * to the mediator and returns no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.MessageContracts;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class ModifyTenantLogoController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyTenantLogoController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("tenants/{id}/logo")]
        [HttpPut("tenants/{id}/logo")]
        [Consumes("multipart/form-data")]
        public async Task ModifyTenantLogo(ModifyTenantLogoCommand command, CancellationToken cancellationToken)
        {
            await mediator.Do(command, cancellationToken);
        }
    }
}
