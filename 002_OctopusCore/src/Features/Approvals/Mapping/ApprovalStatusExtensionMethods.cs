/*
 * Converts the contract's string-based ApprovalStatus into the ApprovalStatusType used when
 * changing an Approval, and accepts only the two known values.
 */
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Model.Approvals;

namespace Octopus.Core.Features.Approvals.Mapping;

public static class ApprovalStatusExtensionMethods
{
    public static ApprovalStatusType ToApprovalStatus(this ApprovalStatus status)
    {
        if (status == ApprovalStatus.Approved)
        {
            return ApprovalStatusType.Approved;
        } 
        if (status == ApprovalStatus.Rejected)
        {
            return ApprovalStatusType.Rejected;
        }

        // Any other value, such as "Pending", ends here. Callers like ModifyApprovalCommandHandler
        // therefore fail before anything is saved.
        throw new NotSupportedException(
            $"The approval status {status} is not supported. Please use ['Approved', 'Rejected']");
    }
}
