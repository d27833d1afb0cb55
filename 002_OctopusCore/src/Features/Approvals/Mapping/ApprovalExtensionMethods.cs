/*
 * Maps a stored Approval onto the ApprovalResource contract field by field. The model's status is
 * turned into its string form and wrapped in the contract's ApprovalStatus.
 */
using Octopus.Core.Features.Approvals.MessageContracts;
using Octopus.Core.Model.Approvals;

namespace Octopus.Core.Features.Approvals.Mapping;

internal static class ApprovalExtensionMethods
{
    public static ApprovalResource ToApprovalResource(this Approval source)
    {
        return new ApprovalResource(source.SpaceId, source.Id, source.UserId, source.ServerTaskApprovalId, source.Name, 
            new ApprovalStatus(source.Status.ToString()), source.Notes);
    }
}
