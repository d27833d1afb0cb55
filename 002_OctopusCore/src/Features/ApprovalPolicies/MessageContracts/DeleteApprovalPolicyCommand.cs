/*
 * Requests deletion of one approval policy, identified by its space and id, and is answered with
 * an empty DeleteApprovalPolicyResponse.
 */
using Octopus.Core.Model.ApprovalPolicy;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class DeleteApprovalPolicyCommand : ICommand<DeleteApprovalPolicyCommand, DeleteApprovalPolicyResponse>
    {
        protected DeleteApprovalPolicyCommand() // needed for round tripping in spec
        {
        }

        public DeleteApprovalPolicyCommand(
            SpaceId spaceId,
            ApprovalPolicyId id
        )
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Both identifiers are marked required for validation.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ApprovalPolicyId Id { get; set; }
    }
}
