/*
 * Requests one page of approval policies in a space, answered with a PaginatedCollection of
 * resources, and can be narrowed by a partial name.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class ListApprovalPoliciesRequest : IRequest<ListApprovalPoliciesRequest, PaginatedCollection<ApprovalPolicyResource>>
    {
        protected ListApprovalPoliciesRequest() // needed for round tripping in spec
        {
        }

        public ListApprovalPoliciesRequest(
            SpaceId spaceId,
            int skip,
            int take
        )
        {
            SpaceId = spaceId;
            Skip = skip;
            Take = take;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Skip and Take are checked by the pagination validator attributes; skip 20 with take 10
        /// asks for the third page of ten.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Required]
        public int Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Required]
        public int Take { get; set; }

        [Optional]
        public string? partialName { get; set; }
    }
}
