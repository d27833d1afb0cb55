/*
 * Result of GetLifecyclePreviewsRequest, holding one LifecycleResource per returned preview. The
 * array defaults to empty, so the protected constructor still yields a non-null value.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;


namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetLifecyclePreviewsResponse
    {
        public GetLifecyclePreviewsResponse(LifecycleResource[] lifecyclePreviews)
        {
            LifecyclePreviews = lifecyclePreviews;
        }

        protected GetLifecyclePreviewsResponse()
        {
        }

        [Required]
        public LifecycleResource[] LifecyclePreviews { get; set; } = System.Array.Empty<LifecycleResource>();
    }
}
