/*
 * Result of GetLifecyclePreviewRequest, holding the previewed lifecycle as a required
 * LifecycleResource. The public constructor sets it; the protected one leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetLifecyclePreviewResponse
    {
        protected GetLifecyclePreviewResponse()
        {
        }

        public GetLifecyclePreviewResponse(LifecycleResource lifecycleResource)
        {
            LifecycleResource = lifecycleResource;
        }

        [Required]
        public LifecycleResource LifecycleResource { get; set; }
    }
}
