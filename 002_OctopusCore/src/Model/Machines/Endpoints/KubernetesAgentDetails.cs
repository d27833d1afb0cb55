/*
 * Holds the status a Kubernetes agent reports: the agent, Tentacle and permissions controller
 * versions, their upgrade states, the Helm release name, the namespace and the monitor settings.
 * The attributes request generated deep cloning and equality, and the version properties are
 * compared through VersionEqualityComparer.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Versioning;

namespace Octopus.Core.Model.Machines.Endpoints;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class KubernetesAgentDetails
{
    /// <summary>
    /// Leaves every property at its default: null versions and names, and false for the monitor
    /// flag.
    /// </summary>
    public KubernetesAgentDetails()
    {}
    
    /// <summary>
    /// Arguments are assigned by name, so the fourth one, permissionsControllerUpgradeStatus, ends
    /// up in PermissionsControllerUpgradeStatus even though it is assigned last.
    /// </summary>
    public KubernetesAgentDetails(IVersion? agentVersion,
        IVersion? tentacleVersion,
        UpgradeStatus upgradeStatus,
        UpgradeStatus permissionsControllerUpgradeStatus,
        string? helmReleaseName,
        string? kubernetesNamespace,
        bool kubernetesMonitorEnabled,
        KubernetesMonitorStatus kubernetesMonitorStatus,
        IVersion? octopusPermissionsControllerVersion)
    {
        AgentVersion = agentVersion;
        TentacleVersion = tentacleVersion;
        UpgradeStatus = upgradeStatus;
        HelmReleaseName = helmReleaseName;
        KubernetesNamespace = kubernetesNamespace;
        KubernetesMonitorEnabled = kubernetesMonitorEnabled;
        KubernetesMonitorStatus = kubernetesMonitorStatus;
        OctopusPermissionsControllerVersion = octopusPermissionsControllerVersion;
        PermissionsControllerUpgradeStatus = permissionsControllerUpgradeStatus;
    }

    [EqualityComparer<VersionEqualityComparer, IVersion>]
    public IVersion? AgentVersion { get; set; }

    [EqualityComparer<VersionEqualityComparer, IVersion>]
    public IVersion? TentacleVersion { get; set; }

    public UpgradeStatus UpgradeStatus { get; set; }
    public UpgradeStatus PermissionsControllerUpgradeStatus { get; set; }
    public string? HelmReleaseName { get; set; }
    public string? KubernetesNamespace { get; set; }
    public bool KubernetesMonitorEnabled { get; set; }

    [EqualityComparer<VersionEqualityComparer, IVersion>]
    public IVersion? OctopusPermissionsControllerVersion { get; set; }

    public KubernetesMonitorStatus KubernetesMonitorStatus { get; set; }
}
