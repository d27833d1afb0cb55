/*
 * Updates a machine's status and details by id and returns the updated Machine; the general method
 * also takes an IMachineEntityUpdater, and the connectivity method does not.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IMachineUpdater
    {
        Task<Machine> UpdateMachineConnectivity(MachineId machineId, MachineStatus machineStatus, string details, CancellationToken cancellationToken);
        Task<Machine> UpdateMachine(MachineId machineId, MachineStatus machineStatus, string details, IMachineEntityUpdater entityUpdater, CancellationToken cancellationToken);
    }
}
