/*
 * Handles PUT on workerpools/{id} by sending the bound ModifyWorkerPoolCommand through the
 * mediator and returning the updated pool resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class ModifyWorkerPoolController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyWorkerPoolController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("workerpools/{id}")]
        public async Task<WorkerPoolResource> ModifyWorkerPool(ModifyWorkerPoolCommand command, CancellationToken cancellationToken)
        {
            // Do is used rather than Request because this changes state. The Resource from the
            // response is returned as the body, not as a created result.
            var response = await mediator.Do<ModifyWorkerPoolCommand, ModifyWorkerPoolResponse>(command, cancellationToken);
            return response.Resource;
        }
    }
}
