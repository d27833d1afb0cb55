/*
 * Returns the workers found for a GetAllWorkersRequest as a required WorkerResource array.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetAllWorkersResponse
    {
        protected GetAllWorkersResponse() {}

        public GetAllWorkersResponse(WorkerResource[] workers) => Workers = workers;

        [Required]
        public WorkerResource[] Workers { get; set; }
    }
}
