/*
 * Reply to GetWorkersRequest that wraps the collection of worker resources found.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Workers.MessageContracts;

[MessageContract]
public class GetWorkersResponse
{
    protected GetWorkersResponse()
    {
    }

    public GetWorkersResponse(ResourceCollection<WorkerResource> workers)
    {
        Workers = workers;
    }

    [Required] public ResourceCollection<WorkerResource> Workers { get; set; }
}
