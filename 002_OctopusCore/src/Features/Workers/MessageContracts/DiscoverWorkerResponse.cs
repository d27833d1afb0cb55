/*
 * Returns the WorkerResource built for a discovered machine; DiscoverWorkerRequest declares this
 * class as its answer type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class DiscoverWorkerResponse
    {
        protected DiscoverWorkerResponse() {}

        public DiscoverWorkerResponse(WorkerResource resource)
        {
            Resource = resource;
        }

        [Required]
        public WorkerResource Resource { get; set; }
    }
}
