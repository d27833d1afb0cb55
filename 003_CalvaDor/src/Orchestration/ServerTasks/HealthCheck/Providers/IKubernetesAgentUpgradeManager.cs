/*
 * Reports the upgrade status of a Kubernetes agent and of its permissions controller from the
 * current version, and upgrades the agent to the latest approved major version using its Helm
 * release and namespace.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IKubernetesAgentUpgradeManager
    {
        Task UpgradeAgentToLatestApprovedMajorVersion(Machine machine, IVersion current, string helmRelease, string @namespace, CancellationToken cancellationToken);
        Task<UpgradeStatus> GetUpgradeStatus(Machine machine, IVersion currentVersion, CancellationToken cancellationToken);
        Task<UpgradeStatus> GetPermissionsControllerUpgradeStatus(Machine machine, IVersion currentVersion, CancellationToken cancellationToken);
    }
}
