// Stand-in for the Kubernetes extension library's Octopus.Kubernetes namespace (outside code that no registry here serves): written from this program's calls.
// It stays in Octopus.Core rather than stubs/Octopus.Kubernetes because it hands out Octopus.Core's
// DeploymentTargetType and ActionHandlerCategory, and a stand-in project cannot reference the part that references it.
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Kubernetes;

public static class KubernetesConstants
{
    // The cluster target (KubernetesEndpoint) is the contracts' own "Kubernetes" type.
    public static readonly DeploymentTargetType KubernetesDeploymentTargetType = DeploymentTargetType.Kubernetes;

    // "KubernetesTentacle" is the id DeploymentTargetTypeExtensionMethods maps to CommunicationStyle.KubernetesTentacle;
    // telemetry reports it as the Kubernetes agent.
    public static readonly DeploymentTargetType KubernetesTentacleDeploymentTargetType = new("KubernetesTentacle", "Kubernetes Agent");

    // Display orders sit between the built-in Azure (500) and Certificate (700) categories.
    public static readonly ActionHandlerCategory KubernetesActionHandlerCategory = new("Kubernetes", "Kubernetes", 600);
    public static readonly ActionHandlerCategory ArgoCDActionHandlerCategory = new("ArgoCD", "Argo CD", 650);
}
