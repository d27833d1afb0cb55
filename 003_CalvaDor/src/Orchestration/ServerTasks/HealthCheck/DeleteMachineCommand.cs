/*
 * Removes one machine, either a deployment target or a worker, from its document store and records
 * a MachineDeleted event naming the machine policy that caused the removal. Both steps run inside
 * one unit of work call. Callers pass in a machine and policy they have already judged, and no
 * health or policy checks happen here. A task log line is written after the unit of work returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class DeleteMachineCommand<TMachine> : IDeleteMachineCommand<TMachine> where TMachine : Core.Model.Machines.Machine
    {
        readonly IRawEventStore eventStore;
        /// <summary>
        /// Resolved lazily, so the space id is read only when the event is built inside the unit of
        /// work.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public DeleteMachineCommand(IRawEventStore eventStore,
            Lazy<ISpecificSpacePartition> spacePartition,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task DeleteMachine(TMachine machine, MachinePolicy machinePolicy, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // The executor supplies the three dependencies for this unit of work, and the lambda
            // uses its token ct for every call inside.
            await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, IDocumentStore<Worker, string>, IOctopusQueryExecutor>(
                async (deploymentTargetDocumentStore, workerDocumentStore, queryExecutor, ct) =>
                {
                    // The runtime type picks the store to remove from. A machine of any other
                    // subtype is not removed here, and the code goes on to the event.
                    switch (machine)
                    {
                        case DeploymentTarget deploymentTarget:
                            await deploymentTargetDocumentStore.Remove(deploymentTarget, ct);
                            break;
                        case Worker worker:
                            await workerDocumentStore.Remove(worker, ct);
                            break;
                        default:
                            break;
                    }

                    // Builds a message such as "<machine type> Web01 was deleted because it has
                    // <policy type> Default and was unavailable for more than 60 minutes".
                    // TotalMinutes is a double, so a 90-second span prints as 1.5, and ForModel
                    // attaches the event to the machine.
                    var eventBuilder = new EventBuilder(EventCategory.MachineDeleted, spacePartition.Value.GetSpaceId())
                        .Append(machine.GetType().DisplayName())
                        .Append(" ")
                        .AppendReference(machine.Name, machine.Id)
                        .Append(" was deleted because it has ")
                        .Append(machinePolicy.GetType().DisplayName())
                        .Append(" ")
                        .AppendReference(machinePolicy.Name, machinePolicy.Id)
                        .Append(
                            $" and was unavailable for more than {machinePolicy.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan.TotalMinutes} minutes")
                        .ForModel(machine);

                    await eventStore.StoreAsync(queryExecutor, eventBuilder, ct);
                }, cancellationToken, nameof(DeleteMachine));

            // Runs only after Execute returns, so an exception from the removal or the event store
            // skips this line.
            taskLog.Info("Deleted " + machine.Name);
        }
    }
}
