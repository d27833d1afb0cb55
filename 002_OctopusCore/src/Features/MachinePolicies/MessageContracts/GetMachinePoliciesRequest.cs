/*
 * Request contract for machine policies in one space, filtered by ids and a partial name, with
 * optional paging. Skip and Take carry pagination validators and start as null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePoliciesRequest: IRequest<GetMachinePoliciesRequest, GetMachinePoliciesResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetMachinePoliciesRequest() { /*json serialization*/ }

        public GetMachinePoliciesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Optional filters; null leaves that filter unset.
        /// </summary>
        [Optional]
        public string[]? Ids { get; set; }

        [Optional]
        public string? PartialName { get; set; }

        /// <summary>
        /// Skip and Take have no default values here, unlike the machines and workers requests,
        /// which default Take to 10.
        /// </summary>
        [PaginationSkipValidator, PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator, PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
