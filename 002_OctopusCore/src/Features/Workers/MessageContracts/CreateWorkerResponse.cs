/*
 * Wraps the WorkerResource returned after a single worker is created; CreateWorkerCommand names
 * this class as its answer type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class CreateWorkerResponse
    {
        protected CreateWorkerResponse() {}

        public CreateWorkerResponse(WorkerResource resource)
        {
            Resource = resource;
        }

        [Required]
        public WorkerResource Resource { get; set; }
    }
}
