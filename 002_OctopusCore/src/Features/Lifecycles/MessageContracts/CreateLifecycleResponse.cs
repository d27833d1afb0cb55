/*
 * Result of CreateLifecycleCommand, carrying the created lifecycle as a required
 * LifecycleResource. The public constructor sets it; the protected one leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;


namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class CreateLifecycleResponse
    {
        protected CreateLifecycleResponse()
        {
        }

        public CreateLifecycleResponse(LifecycleResource lifecycleResource)
        {
            LifecycleResource = lifecycleResource;
        }

        [Required]
        public LifecycleResource LifecycleResource { get; set; }
    }
}
