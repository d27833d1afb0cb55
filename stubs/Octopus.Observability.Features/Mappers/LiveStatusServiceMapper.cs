// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Observability.MessageContracts;
using Octopus.Observability.MessageContracts.Features.Kubernetes;

namespace Octopus.Observability.Mappers;

/// <summary>
/// Turns a monitor's live-status gRPC requests into the server's commands, and the commands' results
/// into the gRPC responses. The cluster id a request carries is the id of the deployment target.
/// </summary>
public static class LiveStatusServiceMapper
{
    public static UpdateMonitoredResourcesCommand MapCommand(UpdateMonitoredResourcesRequest request)
        => new(ToMachineId(request.ClusterId));

    public static ReplaceMonitoredResourcesCommand MapCommand(ReplaceMonitoredResourcesRequest request)
        => new(ToMachineId(request.ClusterId));

    public static SyncMonitoredResourcesCommand MapCommand(SyncMonitoredResourcesRequest request)
        => new(ToMachineId(request.ClusterId));

    public static DeleteChildMonitoredResourcesCommand MapCommand(DeleteChildMonitoredResourcesRequest request)
        => new(ToMachineId(request.ClusterId));

    public static UpdateMonitoredResourcesResponse MapResponse(UpdateMonitoredResourcesResult result) => new();

    public static ReplaceMonitoredResourcesResponse MapResponse(ReplaceMonitoredResourcesResult result) => new();

    public static SyncMonitoredResourcesResponse MapResponse(SyncMonitoredResourcesResult result) => new();

    public static DeleteChildMonitoredResourcesResponse MapResponse(DeleteChildMonitoredResourcesResult result) => new();

    static MachineId ToMachineId(ClusterId clusterId) => new(clusterId.Value);
}
