/*
 * Records a health-check result on a machine and publishes an event when its status changes.
 * UpdateMachine looks the id up among deployment targets and then workers, inside one unit of
 * work. There an IMachineEntityUpdater changes the entity, which is then saved without auditing.
 * If a machine was found and its stored status differed, a second unit of work publishes a
 * health-changed domain event. UpdateMachineConnectivity takes this same path with a built-in
 * updater that marks the machine online.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class MachineUpdater(IUnitOfWorkExecutor unitOfWorkExecutor, ITaskLogStackFactory taskLogStackFactory)
    : IMachineUpdater
{
    public async Task<Machine> UpdateMachineConnectivity(MachineId machineId, MachineStatus machineStatus,
        string details, CancellationToken cancellationToken)
        => await UpdateMachine(machineId, machineStatus, details, new ConnectivityMachineEntityUpdater(), cancellationToken);

    public async Task<Machine> UpdateMachine(MachineId machineId, MachineStatus machineStatus, string details, IMachineEntityUpdater entityUpdater,
        CancellationToken cancellationToken)
    {
        // The task log is taken before the unit of work starts, so the not-found warning inside
        // the lambda goes to the current task's log.
        var taskLog = taskLogStackFactory.PeekTaskLog();
        var (hasChanged, freshMachine) = await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, IDocumentStore<Worker, string>, (bool, Machine)>(async (deploymentTargetDocumentStore, workerDocumentStore, ct) =>
        {
            // Deployment targets are checked first, so an id found in both stores updates only the
            // deployment target.
            var deploymentTarget = await deploymentTargetDocumentStore.GetOrNullAsync(machineId.Value, ct);
            if (deploymentTarget is not null)
            {
                var hasChanged = await ApplyResult(deploymentTarget, machineStatus, entityUpdater, ct);
                await deploymentTargetDocumentStore.WithoutAuditing("Machine health status updates are an internal detail, changes do not need to be audited").Update(deploymentTarget, ct);
                return (hasChanged, deploymentTarget);
            }

            var worker = await workerDocumentStore.GetOrNullAsync(machineId.Value, ct);
            if (worker is not null)
            {
                var hasChanged = await ApplyResult(worker, machineStatus, entityUpdater, ct);
                await workerDocumentStore.WithoutAuditing("Machine health status updates are an internal detail, changes do not need to be audited").Update(worker, ct);
                return (hasChanged, worker);
            }

            // When neither store has the id, nothing is saved, no event is published and the
            // caller gets null.
            taskLog.Warn($"Could not find a machine with id {machineId} to update.");
            return (false, null);
        }, cancellationToken);

        if (hasChanged && freshMachine is not null)
        {
            // The event is published in its own unit of work, which starts only after the update's
            // unit of work has finished.
            await unitOfWorkExecutor.Execute<IDomainEventBroker>(async (b, ct) => { await b.Publish(new SomethingHappenedToAMachineDomainEvent(freshMachine, MachineEventType.MachineHealthChanged, details), ct); }, cancellationToken);
        }

        return freshMachine;
    }

    static async Task<bool> ApplyResult(Machine machine, MachineStatus machineStatus, IMachineEntityUpdater entityUpdater,
        CancellationToken cancellationToken)
    {
        // This is compared before the updater runs, so it reflects the status stored before this
        // call. A machine with no Health always counts as changed: for example, null against
        // Online gives true.
        var hasChanged = machine.Health?.Status != machineStatus;

        // Only Unavailable goes to UpdateWhenUnavailable; every other status, such as Online, goes
        // to UpdateWhenOnline along with that status.
        if (machineStatus == MachineStatus.Unavailable) await entityUpdater.UpdateWhenUnavailable(machine, cancellationToken);
        else await entityUpdater.UpdateWhenOnline(machine, machineStatus, cancellationToken);

        return hasChanged;
    }

    /// <summary>
    /// This updater sets only connectivity: UpdateWhenOnline just passes the new status to Online.
    /// </summary>
    class ConnectivityMachineEntityUpdater : IMachineEntityUpdater
    {
        public async Task UpdateWhenOnline(Machine machine, MachineStatus machineStatus, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            machine.Online(machineStatus);
        }
    }
}
