using Octopus.Core.Model.ServerTaskApproval;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Approvals;

/// <summary>
/// An approval that a server task waits on, as the API returns it: the task and space, the
/// provider that decides it (Octopus, ServiceNow or JSM), its name and the change it tracks.
/// </summary>
public class ServerTaskApprovalResource
{
    public ServerTaskApprovalResource(ServerTaskApprovalId id, ServerTaskId serverTaskId, SpaceId spaceId, ApprovalProviderId approvalProviderId, string name, ChangeResource change)
    {
        Id = id;
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        ApprovalProviderId = approvalProviderId;
        Name = name;
        Change = change;
    }

    public ServerTaskApprovalId Id { get; }

    public ServerTaskId ServerTaskId { get; }

    public SpaceId SpaceId { get; }

    public ApprovalProviderId ApprovalProviderId { get; }

    public string Name { get; }

    public ChangeResource Change { get; }
}
