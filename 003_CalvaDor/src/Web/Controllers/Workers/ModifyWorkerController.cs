/*
 * Handles PUT on workers/{id} by sending the bound ModifyWorkerCommand through the mediator and
 * returning the updated worker resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Workers
{
    public class ModifyWorkerController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyWorkerController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("workers/{id}")]
        public async Task<WorkerResource> ModifyWorker(ModifyWorkerCommand command, CancellationToken cancellationToken)
        {
            // Do is used for this state change. The response's Resource is returned as the body
            // rather than in a created result.
            var response = await mediator.Do<ModifyWorkerCommand, ModifyWorkerResponse>(command, cancellationToken);
            return response.Resource;
        }
    }
}
