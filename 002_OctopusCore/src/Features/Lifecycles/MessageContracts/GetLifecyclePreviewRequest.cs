/*
 * Request for a preview of one lifecycle, identified by its ID within a space and answered by
 * GetLifecyclePreviewResponse. The public constructor takes the lifecycle ID before the space ID,
 * unlike DeleteLifecycleCommand.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;


namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetLifecyclePreviewRequest : IRequest<GetLifecyclePreviewRequest, GetLifecyclePreviewResponse>, ISpaceScoped
    {
        protected GetLifecyclePreviewRequest()
        {
        }

        public GetLifecyclePreviewRequest(LifecycleId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public LifecycleId Id { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
