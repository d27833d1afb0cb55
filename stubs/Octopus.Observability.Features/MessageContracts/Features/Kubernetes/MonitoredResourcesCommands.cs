// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

// The commands a monitor's live-status calls become (LiveStatusServiceMapper); each names the cluster,
// that is the deployment target the monitor watches. Their handlers are the library's (not rebuilt).

public class UpdateMonitoredResourcesCommand : ICommand<UpdateMonitoredResourcesCommand, UpdateMonitoredResourcesResult>
{
    public UpdateMonitoredResourcesCommand(MachineId clusterId)
    {
        ClusterId = clusterId;
    }

    public MachineId ClusterId { get; }
}

public class UpdateMonitoredResourcesResult
{
}

public class ReplaceMonitoredResourcesCommand : ICommand<ReplaceMonitoredResourcesCommand, ReplaceMonitoredResourcesResult>
{
    public ReplaceMonitoredResourcesCommand(MachineId clusterId)
    {
        ClusterId = clusterId;
    }

    public MachineId ClusterId { get; }
}

public class ReplaceMonitoredResourcesResult
{
}

public class SyncMonitoredResourcesCommand : ICommand<SyncMonitoredResourcesCommand, SyncMonitoredResourcesResult>
{
    public SyncMonitoredResourcesCommand(MachineId clusterId)
    {
        ClusterId = clusterId;
    }

    public MachineId ClusterId { get; }
}

public class SyncMonitoredResourcesResult
{
}

public class DeleteChildMonitoredResourcesCommand : ICommand<DeleteChildMonitoredResourcesCommand, DeleteChildMonitoredResourcesResult>
{
    public DeleteChildMonitoredResourcesCommand(MachineId clusterId)
    {
        ClusterId = clusterId;
    }

    public MachineId ClusterId { get; }
}

public class DeleteChildMonitoredResourcesResult
{
}
