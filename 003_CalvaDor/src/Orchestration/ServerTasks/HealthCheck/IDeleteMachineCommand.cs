/*
 * Deletes a machine under a given machine policy; the contravariant type parameter lets a command
 * written for Machine serve any derived machine type.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IDeleteMachineCommand<in TMachine> where TMachine : Machine
    {
        Task DeleteMachine(TMachine machine, MachinePolicy machinePolicy, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
