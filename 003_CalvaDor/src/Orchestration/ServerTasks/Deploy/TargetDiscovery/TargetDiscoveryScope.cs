namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

/// <summary>
/// Where a target discovery action looks: the space, environment, project and tenant being
/// deployed to, the target roles the step asks for, the worker pool it runs on and an optional
/// container image for the health check. It is logged as JSON and, with the authentication details,
/// handed to the discovery action (camelCase) in the Octopus.TargetDiscovery.Context variable.
/// </summary>
public record TargetDiscoveryScope(
    string SpaceName,
    string EnvironmentName,
    string ProjectName,
    string? TenantName,
    string[] Roles,
    string? WorkerPoolId,
    FeedImage? HealthCheckContainerDefinition);
