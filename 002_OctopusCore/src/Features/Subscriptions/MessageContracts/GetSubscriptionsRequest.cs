/*
 * Request contract for a filtered, optionally paged list of subscriptions in a space. Callers can
 * narrow the list by subscription ids and by a partial name, and can set skip and take.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Subscriptions;

namespace Octopus.Core.Features.Subscriptions.MessageContracts
{
    [MessageContract]
    public class GetSubscriptionsRequest : IRequest<GetSubscriptionsRequest, GetSubscriptionsResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        /// <summary>
        /// Ids starts as an empty array rather than null.
        /// </summary>
        [Optional]
        public IReadOnlyCollection<SubscriptionId> Ids { get; set; } = System.Array.Empty<SubscriptionId>();

        protected GetSubscriptionsRequest()
        {
        }

        public GetSubscriptionsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required] public SpaceId SpaceId { get; set; } = default!;
        [Optional] public string? PartialName { get; set; }

        /// <summary>
        /// Skip and Take are nullable, so either may be left unset.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional] public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional] public int? Take { get; set; }
    }
}
