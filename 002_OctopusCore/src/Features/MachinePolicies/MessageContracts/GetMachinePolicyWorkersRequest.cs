/*
 * Request contract listing the workers that use one machine policy, with paging. Take defaults to
 * 10, while Skip has no default and stays null when omitted.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyWorkersRequest: IRequest<GetMachinePolicyWorkersRequest, GetMachinePolicyWorkersResponse>, ISpaceScoped
    {
        protected GetMachinePolicyWorkersRequest() { /*json serialization*/ }

        public GetMachinePolicyWorkersRequest(SpaceId spaceId, MachinePolicyId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public MachinePolicyId Id { get; set; }

        /// <summary>
        /// No initializer, unlike the machines request where Skip defaults to 0.
        /// </summary>
        [PaginationSkipValidator, PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        /// <summary>
        /// Defaults to 10, so an omitted Take returns at most ten workers.
        /// </summary>
        [PaginationTakeValidator]
        [Optional]
        public int? Take { get; set; } = 10;
    }
}
