/*
 * Serves POST tenants/variables by handing ModifyMultipleTenantsVariablesBffCommand to the
 * mediator through Do and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    public class ModifyMultipleTenantsVariablesBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public ModifyMultipleTenantsVariablesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("tenants/variables")]
        public async Task<ModifyMultipleTenantsVariablesBffResponse> ModifyMultipleTenantsVariablesBff(ModifyMultipleTenantsVariablesBffCommand command, CancellationToken cancellationToken)
        {
            // Any handler exception propagates; this action builds no partial response.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
