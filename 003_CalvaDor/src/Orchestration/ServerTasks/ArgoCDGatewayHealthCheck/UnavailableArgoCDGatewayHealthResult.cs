/*
 * Health result for a gateway that could not be reached, marked Unavailable.
 */
namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck;

public record UnavailableArgoCDGatewayHealthResult() : ArgoCDGatewayHealthResult(Core.Model.Kubernetes.ArgoCD.ArgoCDGatewayHealthStatus.Unavailable);
