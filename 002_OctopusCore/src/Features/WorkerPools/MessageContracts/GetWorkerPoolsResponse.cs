/*
 * Response wrapping the worker pools for GetWorkerPoolsRequest in a ResourceCollection, the paged
 * counterpart of GetAllWorkerPoolsResponse's read-only collection.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class GetWorkerPoolsResponse
    {
        public GetWorkerPoolsResponse(ResourceCollection<WorkerPoolResource> workerPools)
        {
            WorkerPools = workerPools;
        }

        [Required]
        public ResourceCollection<WorkerPoolResource> WorkerPools { get; set; }
    }
}
