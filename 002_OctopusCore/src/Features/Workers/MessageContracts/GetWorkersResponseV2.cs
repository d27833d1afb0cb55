/*
 * Reply to GetWorkersRequestV2 that holds a paginated collection of workers and a count of workers
 * keyed by health status string.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using Octopus.Core.Routes.Api;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Workers.MessageContracts;

[MessageContract]
public class GetWorkersResponseV2 : IResponse
{
    protected GetWorkersResponseV2()
    {
    }

    public GetWorkersResponseV2(PaginatedCollection<WorkerResource> workers, Dictionary<string, int> workerCountPerHealthStatus)
    {
        Workers = workers;
        WorkerCountPerHealthStatus = workerCountPerHealthStatus;
    }

    [Required] public PaginatedCollection<WorkerResource> Workers { get; set; }

    /// <summary>
    /// Starts as an empty dictionary, so it is non-null even when the protected constructor is
    /// used.
    /// </summary>
    [Required] public Dictionary<string, int> WorkerCountPerHealthStatus { get; set; } = [];
}
