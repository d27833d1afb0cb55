/*
 * Wraps the paginated collection of worker task lease resources that the lease handler builds from
 * the store query.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.WorkerTaskLeases;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.WorkerTaskLeases.MessageContracts;

[MessageContract]
public class GetWorkerTaskLeasesResponse
{
    protected GetWorkerTaskLeasesResponse()
    {
    }

    public GetWorkerTaskLeasesResponse(ResourceCollection<WorkerTaskLeaseResource> workerTaskLeases)
    {
        // The given collection is stored as is, with its counts and paging link intact.
        WorkerTaskLeases = workerTaskLeases;
    }

    [Required]
    public ResourceCollection<WorkerTaskLeaseResource> WorkerTaskLeases { get; set; }
}
