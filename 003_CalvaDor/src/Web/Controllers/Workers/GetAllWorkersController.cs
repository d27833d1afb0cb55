/*
 * Returns all workers as a plain array at workers/all. The bound GetAllWorkersRequest goes through
 * the mediator, and the response is unwrapped to its Workers.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Workers
{
    public class GetAllWorkersController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllWorkersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The caching attribute is tied to the Worker model type. The literal "all" segment
        /// outranks workers/{id}, so this route is not read as a worker id.
        /// </summary>
        [DataVersionCacheEnabled(typeof(Worker))]
        [HttpGet("workers/all")]
        public async Task<WorkerResource[]> GetAllWorkers(
            [StringDelimitedByCommaSupportEnabled("Ids")] GetAllWorkersRequest request, CancellationToken cancellationToken)
        {
            // Ids is the single property listed for comma-delimited binding, so Ids=a,b is meant
            // to fill two ids.
            var response = await mediator.Request<GetAllWorkersRequest, GetAllWorkersResponse>(request, cancellationToken);
            return response.Workers;
        }
    }
}
