/*
 * Requests a single approval policy by space and id; its declared result is the
 * ApprovalPolicyResource itself, not GetApprovalPolicyByIdResponse.
 */
using Octopus.Core.Model.ApprovalPolicy;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class GetApprovalPolicyByIdRequest : IRequest<GetApprovalPolicyByIdRequest, ApprovalPolicyResource>
    {
        protected GetApprovalPolicyByIdRequest() // needed for round tripping in spec
        {
        }

        public GetApprovalPolicyByIdRequest(
            SpaceId spaceId,
            ApprovalPolicyId id
        )
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Both the space and the policy id are marked required.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ApprovalPolicyId Id { get; set; }
    }
}
