using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;

/// <summary>
/// An Argo CD application as an action sees it: where it lives, the repositories its sources come
/// from (each once), its manifest, the registry images default to, its gateway and the gateway's
/// web UI, whether its stored state is stale, and how many sources it has.
/// </summary>
public record ExecutionsArgoCDApplicationDto(
    string Id,
    string Name,
    KubernetesNamespace KubernetesNamespace,
    Uri[] RepoUrls,
    string Manifest,
    string DefaultRegistry,
    ArgoCDGatewayId ArgoCDGatewayId,
    string? WebUIUri,
    bool IsStale,
    int SourceCount);
