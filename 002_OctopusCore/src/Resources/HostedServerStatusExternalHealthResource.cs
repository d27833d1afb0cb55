using Octopus.Core.Util.OctopusClientResourceValidation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Resources;

/// <summary>
/// Provides external health status information to Octopus.com
/// </summary>
[Experimental]
[OctopusClientShouldNotImplementThis("This is data is only used by Hosted Octopus")]
[MessageContract]
public class HostedServerStatusExternalHealthResource : Resource
{
    /// <summary>
    /// Is the cluster in maintenance mode the system is scheduled to be taken down
    /// </summary>
    public bool IsClusterInMaintenanceMode { get; set; }

    /// <summary>
    /// Is the cluster in a state where it is draining tasks?
    /// </summary>
    public bool IsClusterDrainingTasks { get; set; }

    /// <summary>
    /// Is the cluster operating normally?
    /// </summary>
    public bool IsClusterOperatingNormally { get; set; }

    /// <summary>
    /// Is the instance healthy?
    /// </summary>
    public bool IsHealthy { get; set; }
}
