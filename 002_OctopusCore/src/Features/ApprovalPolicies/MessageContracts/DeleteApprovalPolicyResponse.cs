/*
 * An empty acknowledgement returned after an approval policy is deleted.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ApprovalPolicies.MessageContracts
{
    [MessageContract]
    public class DeleteApprovalPolicyResponse
    {
        public DeleteApprovalPolicyResponse()
        {
        }
    }
}
