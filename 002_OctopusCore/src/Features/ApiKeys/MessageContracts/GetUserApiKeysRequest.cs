/*
 * Request contract for a user's API keys with optional skip and take. The handler falls back to
 * skip 0 and take 30 and returns a paginated collection of ApiKeyResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    public class GetUserApiKeysRequest : IRequest<GetUserApiKeysRequest, ResourceCollection<ApiKeyResource>>, IOptionalPaginationRequest, ISystemScoped
    {
        /// <summary>
        /// Skip and Take stay null here unless set afterwards.
        /// </summary>
        public GetUserApiKeysRequest(UserId userId)
        {
            UserId = userId;
        }

        protected GetUserApiKeysRequest()
        {
        }

        [Required]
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
