/*
 * Response carrying the worker pools for GetAllWorkerPoolsRequest as a plain read-only collection,
 * with no paging wrapper.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class GetAllWorkerPoolsResponse
    {
        public GetAllWorkerPoolsResponse(IReadOnlyCollection<WorkerPoolResource> workerPools)
        {
            WorkerPools = workerPools;
        }

        /// <summary>
        /// The constructor stores the reference it is given, with no null check.
        /// </summary>
        [Required]
        public IReadOnlyCollection<WorkerPoolResource> WorkerPools { get; set; }
    }
}
