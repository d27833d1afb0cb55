/*
 * Reply to ModifyLifecycleCommand, returning the lifecycle as a single LifecycleResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class ModifyLifecycleResponse
    {
        /// <summary>
        /// Leaves LifecycleResource unset. The public constructor stores the given resource.
        /// </summary>
        protected ModifyLifecycleResponse() { }

        public ModifyLifecycleResponse(LifecycleResource lifecycleResource)
        {
            LifecycleResource = lifecycleResource;
        }

        [Required]
        public LifecycleResource LifecycleResource { get; set; }
    }
}
