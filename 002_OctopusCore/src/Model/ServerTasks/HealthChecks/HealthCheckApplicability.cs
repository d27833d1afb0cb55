using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Model.ServerTasks.HealthChecks;

/// <summary>
/// Indicates if a HealthCheck is able to run on the whole CalvaDor instance or only on a single Machine or MachinePolicy
/// </summary>
public enum HealthCheckApplicability
{
    /// <summary>
    /// Everything is the default value.
    /// </summary>
    Everything,
    SingleMachine,
    MachinePolicy,
    /// <summary>
    /// Indicates that the health check should be run only in spaces that have
    /// at least one Azure web app deployment target or Kubernetes deployment target.
    /// </summary>
    CloudTargetsInSpace,
}
