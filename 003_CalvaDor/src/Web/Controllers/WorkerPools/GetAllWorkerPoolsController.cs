/*
 * Serves every worker pool at workerpools/all. It forwards the bound GetAllWorkerPoolsRequest to
 * the mediator and returns only the WorkerPools collection from the response, with caching
 * configured through an attribute.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class GetAllWorkerPoolsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllWorkerPoolsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The data-version caching attribute is tied to the WorkerPool model type. The literal
        /// segment "all" outranks the {id} parameter in ASP.NET Core routing, so this route is not
        /// read as a pool id.
        /// </summary>
        [DataVersionCacheEnabled(typeof(WorkerPool))]
        [HttpGet("workerpools/all")]
        public async Task<IReadOnlyCollection<WorkerPoolResource>> GetAllWorkerPools(
            [StringDelimitedByCommaSupportEnabled("Ids")] GetAllWorkerPoolsRequest request, CancellationToken cancellationToken)
        {
            // Ids is listed for the comma-delimited binder, so a single query value such as
            // Ids=a,b is meant to fill Ids with two entries.
            var response = await mediator.Request<GetAllWorkerPoolsRequest, GetAllWorkerPoolsResponse>(request, cancellationToken);
            return response.WorkerPools;
        }
    }
}
