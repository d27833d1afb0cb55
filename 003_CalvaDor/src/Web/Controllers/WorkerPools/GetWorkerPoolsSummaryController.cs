/*
 * Returns a WorkerPoolsSummaryResource at workerpools/summary. A filter request is bound from the
 * query, sent to the mediator, and the response is unwrapped to its Resource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class GetWorkerPoolsSummaryController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkerPoolsSummaryController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The caching attribute gets an empty Type array and sets IsQueryStringIgnoredForCaching
        /// to true. The literal "summary" segment takes precedence over workerpools/{id} in
        /// routing.
        /// </summary>
        [DataVersionCacheEnabled(new Type[] { }, IsQueryStringIgnoredForCaching = true)]
        [HttpGet("workerpools/summary")]
        public async Task<WorkerPoolsSummaryResource> GetWorkerPoolsSummary([StringDelimitedByCommaSupportEnabled("Ids", "ShellNames", "CommStyles", "HealthStatuses")] GetWorkerPoolsSummaryRequest request,
            CancellationToken cancellationToken)
        {
            // Ids, ShellNames, CommStyles and HealthStatuses are the four request properties
            // listed for comma-delimited binding.
            var response = await mediator.Request<GetWorkerPoolsSummaryRequest, GetWorkerPoolsSummaryResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
