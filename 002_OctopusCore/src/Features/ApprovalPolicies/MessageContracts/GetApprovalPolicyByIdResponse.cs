/*
 * Wraps a single ApprovalPolicyResource in a response whose one member is marked required.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class GetApprovalPolicyByIdResponse
    {
        public GetApprovalPolicyByIdResponse(
            ApprovalPolicyResource approvalPolicy)
        {
            ApprovalPolicy = approvalPolicy;
        }

        [Required]
        public ApprovalPolicyResource ApprovalPolicy { get; set; }
    }
}
