/*
 * Response for GetWorkersByWorkerPoolRequest that wraps the matching workers in a
 * ResourceCollection of WorkerResource, assigned as passed to the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class GetWorkersByWorkerPoolResponse
    {
        protected GetWorkersByWorkerPoolResponse()
        {
        }

        public GetWorkersByWorkerPoolResponse(ResourceCollection<WorkerResource> workers)
        {
            Workers = workers;
        }

        [Required]
        public ResourceCollection<WorkerResource> Workers { get; set; }
    }
}
