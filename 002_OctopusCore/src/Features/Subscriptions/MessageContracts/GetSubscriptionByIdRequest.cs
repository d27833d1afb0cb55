/*
 * Request contract for a single subscription, identified by its id together with the space it
 * belongs to.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Subscriptions;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class GetSubscriptionByIdRequest : IRequest<GetSubscriptionByIdRequest, GetSubscriptionByIdResponse>, ISpaceScoped
    {
        protected GetSubscriptionByIdRequest()
        {
        }

        public GetSubscriptionByIdRequest(SubscriptionId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        /// <summary>
        /// Both ids start at their default through default! and stay there until the public
        /// constructor or a setter fills them.
        /// </summary>
        [Required] public SubscriptionId Id { get; set; } = default!;
        [Required] public SpaceId SpaceId { get; set; } = default!;
    }
}
