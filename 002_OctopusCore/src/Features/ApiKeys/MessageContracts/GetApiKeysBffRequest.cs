/*
 * Request contract for an API key listing, answered with GetApiKeysBffResponse. It has optional
 * fields for expiry, purpose and user, plus optional skip and take paging.
 */
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    public class GetApiKeysBffRequest : IRequest<GetApiKeysBffRequest, GetApiKeysBffResponse>, IOptionalPaginationRequest
    {
        [Optional]
        public bool? NeverExpire { get; set; }
        [Optional]
        public bool? HasExpired { get; set; }
        /// <summary>
        /// The day count is a double, so fractional values such as 0.5 can be sent.
        /// </summary>
        [Optional]
        public double? WillExpireInDays { get; set; }
        [Optional]
        public string PartialPurpose { get; set; }
        [Optional]
        public UserId UserId { get; set; }
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
