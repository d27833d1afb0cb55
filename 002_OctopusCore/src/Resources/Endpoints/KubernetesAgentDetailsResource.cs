/*
 * A data holder for what a Kubernetes agent reported, filled entirely through its one constructor.
 * The constructor's nine arguments are copied one for one into settable properties of the same
 * names. The agent and its permissions controller each carry their own UpgradeStatus, so the two
 * can differ. The Helm release name, the namespace and the permissions controller version are the
 * nullable values; the version strings are declared non-nullable.
 */
using Octopus.Core.Model.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    /// <summary>
    /// What a Kubernetes agent last reported about itself: its versions, the upgrade state of the
    /// agent and of its permissions controller, its Helm release and namespace, and its monitor.
    /// </summary>
    public class KubernetesAgentDetailsResource
    {
        public KubernetesAgentDetailsResource(string agentVersion,
                                              string tentacleVersion,
                                              UpgradeStatus upgradeStatus,
                                              UpgradeStatus permissionsControllerUpgradeStatus,
                                              string? helmReleaseName,
                                              string? kubernetesNamespace,
                                              bool kubernetesMonitorEnabled,
                                              KubernetesMonitorStatus kubernetesMonitorStatus,
                                              string? octopusPermissionsControllerVersion)
        {
            AgentVersion = agentVersion;
            TentacleVersion = tentacleVersion;
            UpgradeStatus = upgradeStatus;
            PermissionsControllerUpgradeStatus = permissionsControllerUpgradeStatus;
            HelmReleaseName = helmReleaseName;
            KubernetesNamespace = kubernetesNamespace;
            // The monitor flag and the monitor status are separate arguments, so a status is
            // stored even when the flag is false.
            KubernetesMonitorEnabled = kubernetesMonitorEnabled;
            KubernetesMonitorStatus = kubernetesMonitorStatus;
            OctopusPermissionsControllerVersion = octopusPermissionsControllerVersion;
        }

        public string AgentVersion { get; set; }
        public string TentacleVersion { get; set; }
        public UpgradeStatus UpgradeStatus { get; set; }
        public UpgradeStatus PermissionsControllerUpgradeStatus { get; set; }
        public string? HelmReleaseName { get; set; }
        public string? KubernetesNamespace { get; set; }
        public bool KubernetesMonitorEnabled { get; set; }
        public KubernetesMonitorStatus KubernetesMonitorStatus { get; set; }
        public string? OctopusPermissionsControllerVersion { get; set; }
    }
}
