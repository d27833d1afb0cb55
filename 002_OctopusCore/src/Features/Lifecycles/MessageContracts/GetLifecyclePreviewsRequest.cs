/*
 * Request for previews of several lifecycles in one space, named by plain string IDs rather than
 * LifecycleId values, and answered by GetLifecyclePreviewsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;


namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetLifecyclePreviewsRequest : IRequest<GetLifecyclePreviewsRequest, GetLifecyclePreviewsResponse>, ISpaceScoped
    {
        public GetLifecyclePreviewsRequest(SpaceId spaceId, string[] ids)
        {
            SpaceId = spaceId;
            Ids = ids;
        }

        protected GetLifecyclePreviewsRequest()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        
        /// <summary>
        /// Defaults to an empty array, so an unset list means no IDs instead of null.
        /// </summary>
        [Required]
        public string[] Ids { get; set; } = System.Array.Empty<string>();
    }
}
