using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;

/// <summary>
/// An Argo CD gateway an action talks to.
/// </summary>
public record ExecutionsArgoCDGatewayDto(ArgoCDGatewayId Id, string Name);
