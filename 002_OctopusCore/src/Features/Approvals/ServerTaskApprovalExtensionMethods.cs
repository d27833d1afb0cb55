/*
 * Maps a stored ServerTaskApproval, including its change, onto the ServerTaskApprovalResource
 * contract.
 */
using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.MessageContracts.Features.Approvals;

namespace Octopus.Core.Features.Approvals;

public static class ServerTaskApprovalExtensionMethods
{
    /// <summary>
    /// Ids, name and provider id are copied as they are; the change is mapped separately by
    /// MapExternalChange.
    /// </summary>
    public static ServerTaskApprovalResource ToServerTaskApproval(this ServerTaskApproval serverTaskApproval)
    {
        return new ServerTaskApprovalResource(
            serverTaskApproval.Id,
            serverTaskApproval.ServerTaskId,
            serverTaskApproval.SpaceId,
            serverTaskApproval.ApprovalProviderId,
            serverTaskApproval.Name,
            MapExternalChange(serverTaskApproval));
    }

    static ChangeResource MapExternalChange(ServerTaskApproval serverTaskApproval)
    {
        var change = serverTaskApproval.Change;
        // State becomes its string form. Self is null when the provider id's value is exactly
        // "octopus", a case-sensitive string comparison; otherwise it copies change.Self.
        return new ChangeResource(change.Id, change.Description, change.State.ToString())
        {
            Number = change.Number,
            Active = change.Active,
            Type = change.Type,
            Self = serverTaskApproval.ApprovalProviderId.Value == "octopus"
                ? null
                : change.Self
        };
    }
}
