/*
 * Pairs an agent's version with its optional Helm release and namespace.
 */
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public record AgentVersionInfo(IVersion Version, string? HelmRelease, string? Namespace);
}
