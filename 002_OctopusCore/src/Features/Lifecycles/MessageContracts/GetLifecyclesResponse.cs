/*
 * Reply to GetLifecyclesRequest, carrying the lifecycles as a ResourceCollection of
 * LifecycleResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetLifecyclesResponse
    {
        /// <summary>
        /// Leaves Lifecycles unset. Only the public constructor fills it, storing the given
        /// collection reference.
        /// </summary>
        protected GetLifecyclesResponse() { }

        public GetLifecyclesResponse(ResourceCollection<LifecycleResource> lifecycles)
        {
            Lifecycles = lifecycles;
        }

        [Required]
        public ResourceCollection<LifecycleResource> Lifecycles { get; set; }
    }
}
