/*
 * Wraps one machine in a Planned entry.
 */
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthCheckMachinePlanner
    {
        Planned<Machine> Plan(Machine machine);
    }
}
