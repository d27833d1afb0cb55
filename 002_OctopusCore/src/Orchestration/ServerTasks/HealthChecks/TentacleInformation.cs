/*
 * Tentacle facts from a health check, each null when not reported.
 */
using Octopus.Versioning;

namespace Octopus.Core.Orchestration.ServerTasks.HealthChecks
{
    public record TentacleInformation(IVersion? Version, string? CertificateSignatureAlgorithm, string? DotNetFrameworkDescription);
}
