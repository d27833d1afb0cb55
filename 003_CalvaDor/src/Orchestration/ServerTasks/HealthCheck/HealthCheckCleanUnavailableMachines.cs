/*
 * Decides, for one machine id, whether the machine's policy calls for deleting it after a long
 * enough outage, and if so passes it to the matching delete command. ApplyMachinePolicyForRemoval
 * looks the machine up among deployment targets first and then among workers. It then loads the
 * machine policy through a separate executor call and asks ShouldBeDeleted for a verdict. A
 * missing machine, a machine with no policy id, or a policy that cannot be found each end the call
 * with a log line and no change. Errors thrown while judging or deleting are logged and published
 * as a MachineCleanupFailed domain event rather than rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthCheckCleanUnavailableMachines : IHealthCheckCleanUnavailableMachines
    {
        /// <summary>
        /// There is one delete command per machine kind, and the switch in
        /// ApplyMachinePolicyForRemoval chooses between them by runtime type.
        /// </summary>
        readonly IDeleteMachineCommand<DeploymentTarget> deleteDeploymentTargetCommand;
        readonly IDeleteMachineCommand<Worker> deleteWorkerCommand;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        
        public HealthCheckCleanUnavailableMachines(
            IDeleteMachineCommand<DeploymentTarget> deleteDeploymentTargetCommand,
            IDeleteMachineCommand<Worker> deleteWorkerCommand,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.deleteDeploymentTargetCommand = deleteDeploymentTargetCommand;
            this.deleteWorkerCommand = deleteWorkerCommand;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }
        
        /// <summary>
        /// Reads the policy as a user with all permissions, so the lookup does not depend on the
        /// caller's rights. The caller treats a null result as "policy not found".
        /// </summary>
        async Task<MachinePolicy> GetMachinePolicy(string policyId, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IDocumentStore<MachinePolicy, string>, MachinePolicy>(
                async (machinePolicyDocumentStore, ct) => await machinePolicyDocumentStore.AsUserWithAllPermissions().GetAsync(policyId, ct),
                cancellationToken, nameof(GetMachinePolicy));
        }

        /// <summary>
        /// Tries deployment targets before workers, so an id present in both stores resolves to the
        /// deployment target. Returns null when neither store has it.
        /// </summary>
        async Task<Core.Model.Machines.Machine> GetMachineFromId(
            IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, 
            IDocumentStore<Worker, string> workerDocumentStore, 
            string machineId,
            CancellationToken cancellationToken)
        {
            Core.Model.Machines.Machine machine = await deploymentTargetDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(machineId, cancellationToken);

            if (machine is null)
                machine = await workerDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(machineId, cancellationToken);

            return machine;
        }

        public async Task ApplyMachinePolicyForRemoval(string machineId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // The domain event broker comes from the same unit of work, so a cleanup failure can
            // be published next to the lookups.
            await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, IDocumentStore<Worker, string>, Octopus.Core.Infrastructure.DomainEvents.IDomainEventBroker>(
                async (deploymentTargetDocumentStore, workerDocumentStore, domainEventBroker, ct) =>
                {
                    var machine = await GetMachineFromId(deploymentTargetDocumentStore, workerDocumentStore, machineId, ct);

                    if (machine is null)
                    {
                        // Logs a warning and returns without any change rather than throwing.
                        taskLog.Warn($"Could not find a machine with id {machineId} to apply removal policy.");
                        return;
                    }

                    // Exclude machines with no machine policy as we cannot know how they should be cleaned up yet
                    if (machine.MachinePolicyId == null)
                    {
                        taskLog.Verbose($"Ignoring the machine {machine.Name} because it does not have a machine policy.");
                        return;
                    }

                    // Exclude machines with no machine policy as we cannot know how they should be cleaned up yet
                    var machinePolicy = await GetMachinePolicy(machine.MachinePolicyId, ct);
                    if (machinePolicy == null)
                    {
                        taskLog.Verbose($"Ignoring the machine {machine.Name} because we couldn't find the machine policy.");
                        return;
                    }

                    // Only ShouldBeDeleted and the delete commands are guarded here, so failures
                    // in the lookups above propagate out of Execute.
                    try
                    {
                        if (ShouldBeDeleted(machine, machinePolicy, taskLog))
                        {
                            // The command is chosen by runtime type. A machine that is neither a
                            // deployment target nor a worker is left in place.
                            switch (machine)
                            {
                                case DeploymentTarget deploymentTarget:
                                    await deleteDeploymentTargetCommand.DeleteMachine(deploymentTarget, machinePolicy, taskLog, ct);
                                    break;
                                case Worker worker:
                                    await deleteWorkerCommand.DeleteMachine(worker, machinePolicy, taskLog, ct);
                                    break;
                                default:
                                    return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is absorbed after it is logged and the
                        // MachineCleanupFailed event is published, so this call still completes
                        // normally.
                        taskLog.Error(ex, $"Machine {machine.Name} failed to automatically cleanup.");
                        await domainEventBroker.Publish(
                            new SomethingHappenedToAMachineDomainEvent(machine, Octopus.Core.Resources.Machines.Events.MachineEventType.MachineCleanupFailed, null), ct);
                    }
                }, cancellationToken, nameof(ApplyMachinePolicyForRemoval));
        }

        /// <summary>
        /// Returns true only when every check passes. The policy must exist with
        /// DeleteUnavailableMachines as its cleanup behavior, and the machine must have health
        /// recorded with status Unavailable and a set UnavailableSince. Its outage, measured up to
        /// LastChecked, must also be at least the policy's span. Of the false results, only the
        /// missing-health case and the too-short case write a log line.
        /// </summary>
        bool ShouldBeDeleted(Core.Model.Machines.Machine machine, MachinePolicy? machinePolicy, ITaskLog taskLog)
        {
            // no policy no party.
            if (machinePolicy is null)
                return false;

            // when cleanup policy is not set then this should be 'never delete anything'.
            if (machinePolicy.MachineCleanupPolicy?.DeleteMachinesBehavior != Octopus.Core.Model.Policies.DeleteMachinesBehavior.DeleteUnavailableMachines)
                return false;

            // no health no party.
            var health = machine.Health;

            if (health is null)
            {
                taskLog.Verbose($"After health check {machine.Name} has no health recorded, ignoring this machine for deletion.");
                return false;
            }
                
                
            // Any status other than Unavailable keeps the machine.
            if (health.Status != Octopus.Core.Model.Machines.MachineStatus.Unavailable)
                return false;

                // can only delete if an availability period has been set.
            if (health.UnavailableSince is null)
                return false;

            taskLog.Verbose($"The machine {machine.Name} is currently unavailable and is being considered for deletion.");

            // we can only delete if the elapsed timespan of availability has been reached.
            var unavailableFor = health.LastChecked.Subtract(health.UnavailableSince.Value);

            // The comparison is strict, so an outage exactly equal to the span counts as long
            // enough.
            if (unavailableFor < machinePolicy.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan)
            {
                taskLog.Verbose($"The machine {machine.Name} has been unavailable for {unavailableFor} which is less than {machinePolicy.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan} so it will not be deleted yet.");
                return false;
            }
            
            taskLog.Info($"The machine {machine.Name} has been unavailable for {unavailableFor} and has been marked for deletion.");

            return true;
        }
    }
}
