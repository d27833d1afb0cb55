/*
 * Reorders worker pools. The body is a list of pool ids whose order sets the new sort order. The
 * space id comes from the space partition rather than the request, and both values go into a
 * SortWorkerPoolsCommand sent through the mediator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class SortWorkerPoolsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        /// <summary>
        /// The partition is wrapped in Lazy, so it is created on the first read of Value inside the
        /// action, not when the controller is built.
        /// </summary>
        readonly System.Lazy<ISpacePartition> spacePartition;

        public SortWorkerPoolsController(IMediator mediator, System.Lazy<ISpacePartition> spacePartition)
        {
            this.mediator = mediator;
            this.spacePartition = spacePartition;
        }

        [HttpPut]
        [Route("workerpools/sortorder")]
        [SwaggerOperation(OperationId = "sortWorkerPools", Description = "Takes an array of work pool IDs as the request body, uses the order of items in the array to sort the worker pools on the server. The ID of every worker pool must be specified.")]
        public async Task SortWorkerPools([FromBody] IReadOnlyList<WorkerPoolId> workerPoolIds, CancellationToken cancellationToken)
        {
            // ToArray copies the bound list into the array the command takes, keeping the order
            // the client sent.
            var command = new SortWorkerPoolsCommand(this.spacePartition.Value.GetSpaceId(), workerPoolIds.ToArray());
            // The response is awaited only so failures surface. Nothing is returned, so the client
            // sees only the status code.
            await mediator.Do<SortWorkerPoolsCommand, SortWorkerPoolsResponse>(command, cancellationToken);
        }
    }
}
