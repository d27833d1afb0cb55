// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Observability.MessageContracts;

/// <summary>
/// A request that acts on one cluster; the server lets a monitor send it only for a cluster the
/// monitor is linked to.
/// </summary>
public interface IHasClusterId
{
    ClusterId ClusterId { get; }
}

public partial class UpdateMonitoredResourcesRequest : IHasClusterId;
public partial class ReplaceMonitoredResourcesRequest : IHasClusterId;
public partial class SyncMonitoredResourcesRequest : IHasClusterId;
public partial class DeleteChildMonitoredResourcesRequest : IHasClusterId;
