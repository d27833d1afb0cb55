/*
 * Space-scoped request for every lifecycle in one space, answered by GetAllLifecyclesResponse. The
 * space ID is its only field and is required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetAllLifecyclesRequest : IRequest<GetAllLifecyclesRequest, GetAllLifecyclesResponse>, ISpaceScoped
    {
        protected GetAllLifecyclesRequest()
        {
        }

        public GetAllLifecyclesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
