/*
 * Defines how a health check records a machine's new state: implementers say how to update an
 * online machine, while an unreachable machine is marked offline by default.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using MachineStatus = Octopus.Core.Model.Machines.MachineStatus;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public interface IMachineEntityUpdater
{
    Task UpdateWhenOnline(Machine machine, MachineStatus machineStatus, CancellationToken cancellationToken);

    /// <summary>
    /// The default needs no I/O: it stamps the machine offline with the current system clock
    /// instant, and implementers may override it.
    /// </summary>
    async Task UpdateWhenUnavailable(Machine machine, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        machine.Offline(SystemClock.Instance.GetCurrentInstant());
    }
}
