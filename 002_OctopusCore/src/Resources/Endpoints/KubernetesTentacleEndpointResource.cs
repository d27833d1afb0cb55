using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    /// <summary>
    /// A Kubernetes agent target: the Tentacle inside the cluster (listening or polling), the
    /// namespace deployments default to, whether upgrades are locked, and the agent's reported
    /// details, which are null until the agent has reported them.
    /// </summary>
    public class KubernetesTentacleEndpointResource : EndpointResource
    {
        public KubernetesTentacleEndpointResource(TentacleEndpointConfigurationResource tentacleEndpointConfiguration)
        {
            TentacleEndpointConfiguration = tentacleEndpointConfiguration;
        }

        public override CommunicationStyle CommunicationStyle => CommunicationStyle.KubernetesTentacle;

        public TentacleEndpointConfigurationResource TentacleEndpointConfiguration { get; set; }

        public string? DefaultNamespace { get; set; }

        public KubernetesAgentDetailsResource? KubernetesAgentDetails { get; set; }

        public bool UpgradeLocked { get; set; }
    }
}
