/*
 * Holds an approval policy as resolved for use: how many approvers are needed, which users and
 * teams may approve, and a settable string id.
 */
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Approvals;

public class ResultantApprovalPolicy
{
    /// <summary>
    /// Internal, so code outside the assembly goes through Create. The sets are stored as passed,
    /// not copied, so later changes the caller makes to them show through.
    /// </summary>
    internal ResultantApprovalPolicy(int minimumApproversRequired, HashSet<UserId> approvingUserIds,
        HashSet<TeamId> approvingTeamIds)
    {
        MinimumApproversRequired = minimumApproversRequired;
        ApprovingUserIds = approvingUserIds;
        ApprovingTeamIds = approvingTeamIds;
    }

    public int MinimumApproversRequired { get; private set; }
    public HashSet<UserId> ApprovingUserIds { get; private set; }
    public HashSet<TeamId> ApprovingTeamIds { get; private set; }

    /// <summary>
    /// Unlike the other properties, this one has a public setter. ToResultantApprovalPolicy fills
    /// it from the policy id's value.
    /// </summary>
    public string Id { get; set; }

    public static ResultantApprovalPolicy Create(int minimumApproversRequired, HashSet<UserId> approvingUserIds, HashSet<TeamId> approvingTeamIds)
    {
        return new ResultantApprovalPolicy(minimumApproversRequired, approvingUserIds, approvingTeamIds);
    }
}
