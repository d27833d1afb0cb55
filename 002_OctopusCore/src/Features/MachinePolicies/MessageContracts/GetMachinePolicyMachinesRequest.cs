/*
 * Request contract listing the machines that use one machine policy, with paging. Skip starts at 0
 * and Take starts at 10.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyMachinesRequest: IRequest<GetMachinePolicyMachinesRequest, GetMachinePolicyMachinesResponse>, ISpaceScoped
    {
        protected GetMachinePolicyMachinesRequest() { /*json serialization*/ }

        public GetMachinePolicyMachinesRequest(SpaceId spaceId, MachinePolicyId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public MachinePolicyId Id { get; set; }

        /// <summary>
        /// Defaults to 0, so an omitted Skip starts from the first machine.
        /// </summary>
        [PaginationSkipValidator, PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; } = 0;

        /// <summary>
        /// Defaults to 10, so an omitted Take returns at most ten machines.
        /// </summary>
        [PaginationTakeValidator]
        [Optional]
        public int? Take { get; set; } = 10;
    }
}
