/*
 * Health result for a gateway that answered, carrying its reported details.
 */
namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck;

/// <summary>
/// The status depends only on ArgoCDConnectionError: null gives Healthy, and any string, even
/// empty, gives ArgoCDConnectionIssues.
/// </summary>
public record AvailableArgoCDGatewayHealthResult(string GatewayVersion,
    string HelmChartVersion,
    string HelmReleaseName,
    string KubernetesNamespace,
    string? ArgoCDVersion, 
    string? ArgoCDConnectionError) : ArgoCDGatewayHealthResult(ArgoCDConnectionError is null ? Core.Model.Kubernetes.ArgoCD.ArgoCDGatewayHealthStatus.Healthy : Core.Model.Kubernetes.ArgoCD.ArgoCDGatewayHealthStatus.ArgoCDConnectionIssues);
