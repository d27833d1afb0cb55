/*
 * Response for GetWorkerPoolsSummaryRequest that wraps a single WorkerPoolsSummaryResource, built
 * through the public constructor that takes the resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class GetWorkerPoolsSummaryResponse
    {
        protected GetWorkerPoolsSummaryResponse()
        {
        }

        public GetWorkerPoolsSummaryResponse(WorkerPoolsSummaryResource resource)
        {
            Resource = resource;
        }

        [Required]
        public WorkerPoolsSummaryResource Resource { get; set; } = null!;
    }
}
