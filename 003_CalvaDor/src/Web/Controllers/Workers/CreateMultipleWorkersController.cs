/*
 * Creates several workers in one POST to workers/createmultiple. The bound command goes through
 * the mediator, whose result is the created WorkerResource array itself, returned in a created
 * result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Workers
{
    /// <summary>
    /// IgnoreApi = true keeps this action out of ASP.NET Core's API explorer, so it does not appear
    /// in generated API descriptions.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CreateMultipleWorkersController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateMultipleWorkersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("workers/createmultiple")]
        public async Task<CreatedResult<WorkerResource[]>> CreateMultipleWorkers(CreateMultipleWorkersCommand command, CancellationToken cancellationToken)
        {
            // The mediator's response type here is WorkerResource[] rather than a response
            // wrapper. No Self link is read from the results, unlike the single-worker create.
            var response = await mediator.Do<CreateMultipleWorkersCommand, WorkerResource[]>(command, cancellationToken);
            return Created("", response);
        }
    }
}
