/*
 * Request contract for every machine policy in one space, without filters or paging.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetAllMachinePoliciesRequest: IRequest<GetAllMachinePoliciesRequest, GetAllMachinePoliciesResponse>, ISpaceScoped
    {
        protected GetAllMachinePoliciesRequest() { /*json serialization*/ }

        /// <summary>
        /// SpaceId is the only input and it is required.
        /// </summary>
        public GetAllMachinePoliciesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
