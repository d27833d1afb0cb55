/*
 * Cleans up health check tasks for a machine policy, keeping a given number of them.
 */
using Octopus.Core.Model.Policies;

namespace CalvaDor.Schedules
{
    public interface IHealthCheckTaskCleaner
    {
        CleanupResult PerformCleanup(MachinePolicy machinePolicy, int numberToKeep);
    }
}
