/*
 * Request contract for a machine policy template within a space; SpaceId is its only input.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyTemplateRequest: IRequest<GetMachinePolicyTemplateRequest, GetMachinePolicyTemplateResponse>, ISpaceScoped
    {
        protected GetMachinePolicyTemplateRequest() { /*json serialization*/ }

        /// <summary>
        /// Only the space is needed; the protected constructor is for JSON.
        /// </summary>
        public GetMachinePolicyTemplateRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
