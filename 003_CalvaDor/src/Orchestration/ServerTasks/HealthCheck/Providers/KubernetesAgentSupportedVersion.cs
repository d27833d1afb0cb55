/*
 * Reports the major Kubernetes agent version the server supports: 3 when the v3 auto-upgrade
 * feature toggle is enabled, otherwise 2.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class KubernetesAgentSupportedVersion : IKubernetesAgentSupportedVersion
    {
        readonly KubernetesAgentV3AutoUpgradeFeatureToggle v3FeatureToggle;
        public KubernetesAgentSupportedVersion(KubernetesAgentV3AutoUpgradeFeatureToggle v3FeatureToggle)
        {
            this.v3FeatureToggle = v3FeatureToggle;
        }

        public async Task<int> Major(CancellationToken cancellationToken)
        {
            // The toggle is asked on every call rather than cached here.
            return await v3FeatureToggle.IsEnabled(cancellationToken) ? 3 : 2;
        }
    }
}
