/*
 * Request contract asking for every subscription in one space, with no filtering or paging. The
 * space id is its only field, and its response is GetAllSubscriptionsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class GetAllSubscriptionsRequest : IRequest<GetAllSubscriptionsRequest, GetAllSubscriptionsResponse>, ISpaceScoped
    {
        protected GetAllSubscriptionsRequest()
        {
        }

        public GetAllSubscriptionsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        
        [Required] public SpaceId SpaceId { get; set; } = default!;
    }
}
