/*
 * Request contract for one machine policy, looked up by its id within a space.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyByIdRequest: IRequest<GetMachinePolicyByIdRequest, GetMachinePolicyByIdResponse>, ISpaceScoped
    {
        protected GetMachinePolicyByIdRequest() { /*json serialization*/ }

        /// <summary>
        /// Both the space and the policy id are required; the protected constructor is for JSON.
        /// </summary>
        public GetMachinePolicyByIdRequest(SpaceId spaceId, MachinePolicyId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public MachinePolicyId Id { get; set; }
    }
}
