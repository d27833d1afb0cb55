/*
 * Returns the health provider to use for a given machine.
 */
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IMachineHealthProviderFactory
    {
        IMachineHealthProvider Get(Machine machine);
    }
}
