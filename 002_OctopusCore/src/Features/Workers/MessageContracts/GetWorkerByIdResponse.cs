/*
 * Wraps the WorkerResource of the worker fetched by id, under a property named Worker rather than
 * Resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetWorkerByIdResponse
    {
        protected GetWorkerByIdResponse() {}

        public GetWorkerByIdResponse(WorkerResource worker)
        {
            Worker = worker;
        }

        [Required]
        public WorkerResource Worker { get; set; }
    }
}
