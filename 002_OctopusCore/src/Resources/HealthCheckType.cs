/*
 * Chooses whether a health check runs a script or checks connectivity only.
 */
namespace Octopus.Core.Resources
{
    public enum HealthCheckType
    {
        RunScript,
        OnlyConnectivity
    }
}
