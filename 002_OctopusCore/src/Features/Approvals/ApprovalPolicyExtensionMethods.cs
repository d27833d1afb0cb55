/*
 * Converts a stored ApprovalPolicy into a ResultantApprovalPolicy, carrying over the minimum
 * approver count and the policy id's value.
 */
using Octopus.Core.Model.ApprovalPolicy;

namespace Octopus.Core.Features.Approvals;

public static class ApprovalPolicyExtensionMethods
{
    public static ResultantApprovalPolicy ToResultantApprovalPolicy(this Octopus.Core.Model.ApprovalPolicy.ApprovalPolicy source)
    {
        // ToHashSet builds new sets, so duplicate ids collapse: users [a, a, b] become {a, b}.
        return new ResultantApprovalPolicy(source.MinimumApproversRequired, source.ApprovingUserIds.ToHashSet(), source.ApprovingTeamIds.ToHashSet())
        {
            Id = source.Id.Value
        };
    }
}
