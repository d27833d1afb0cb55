/*
 * A health check either runs a script or only tests connectivity.
 */
namespace Octopus.Core.Model.Policies;

public enum HealthCheckType
{
    RunScript,
    OnlyConnectivity
}
