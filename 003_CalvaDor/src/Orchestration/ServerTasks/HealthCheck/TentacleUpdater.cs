/*
 * After a health check, finds the checked machines whose Tentacle or Kubernetes agent can be
 * updated, and queues a single server task to upgrade them. It first reads the current server task
 * and skips the server's own upgrade task. It then filters deployment targets and workers with one
 * shared predicate against the collated health results. Finally it stores the new upgrade task
 * without waiting for it to run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck;

internal class TentacleUpdater
{
    private readonly IMachineService machineService;
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly ITaskContext taskContext;
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;
    readonly IServerTaskFactory serverTaskFactory;
    /// <summary>
    /// The partition is resolved only when a task is actually queued, so it is not touched when
    /// nothing needs upgrading.
    /// </summary>
    readonly Lazy<ISpecificSpacePartition> spacePartition;

    public TentacleUpdater(
        IMachineService machineService,
        IDocumentStore<ServerTask, string> serverTaskDocumentStore,
        ITaskContext taskContext,
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        IReadOnlyDocumentStore<Worker, string> workerDocumentStore,
        IServerTaskFactory serverTaskFactory,
        Lazy<ISpecificSpacePartition> spacePartition)
    {
        this.machineService = machineService;
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.taskContext = taskContext;
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.workerDocumentStore = workerDocumentStore;
        this.serverTaskFactory = serverTaskFactory;
        this.spacePartition = spacePartition;
    }

    public async Task EnsureTentacleIsUpdated(ITaskLog taskLog, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
    {
        taskLog.Verbose("Checking for Tentacles to update");

        // Only machines that produced a health result in this run are eligible. The ids are
        // collected once and reused by the predicate for every machine.
        var machineIds = healthResultCollator.Results
            .Select(r => r.MachineId)
            .ToReferenceCollection();

        var serverTask = await serverTaskDocumentStore.GetAsync(taskContext.TaskId, cancellationToken);
        // Self updating of the server is the only task where the health check could be run on the server.
        if(serverTask.Name.Equals("Upgrade"))
            return;

        // Disabled machines and machines outside this health check are rejected before any service
        // call. The Kubernetes agent rule is asked only when the Tentacle rule says no, so either
        // rule is enough.
        async Task<bool> MachinePredicate(Machine machine, CancellationToken ct)
        {
            if (machine.IsDisabled || !machineIds.Contains(machine.Id.ToMachineId()))
            {
                return false;
            }

            var canUpdate = await machineService.CanTentacleBeUpdated(machine, ct);
            if (!canUpdate) canUpdate = await machineService.CanKubernetesAgentBeUpdated(machine, ct);

            return canUpdate;
        }

        // Each store is read in full through its table cache and then filtered in memory. The
        // predicate therefore runs once per stored target and once per stored worker, receiving
        // the enumeration's token.
        var targets = (await deploymentTargetDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken))
            .ToAsyncEnumerable()
            .Where(async (x, ct) => await MachinePredicate(x, ct));

        var workers = (await workerDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken))
            .ToAsyncEnumerable()
            .Where(async (x, ct) => await MachinePredicate(x, ct));

        // We should only have deployment targets here, but could have workers if worker in teams is enabled
        var machinesToUpgrade = (await targets.Concat<Machine>(workers).ToListAsync(cancellationToken));
        // With no eligible machines, nothing is queued and nothing is logged at info level.
        if (!machinesToUpgrade.Any()) return;

        // Start the task to upgrade the Tentacles.
        // Note this is not awaited, when the health check returns the upgrade will be in progress.
        var upgradeTentacleTask = await serverTaskFactory.AutomaticallyUpgradeTentacles(spacePartition.Value.SpaceId, machinesToUpgrade, cancellationToken);
        // One task covers every selected machine, with targets listed before workers because of
        // the Concat order.
        await serverTaskDocumentStore.Add(upgradeTentacleTask, cancellationToken);

        // All machine names are joined into one comma-delimited list for this log line.
        taskLog.Info("A new task was queued to update Tentacle on the following machines: " + NamedExtensionMethods.ToCommaDelimitedNames(machinesToUpgrade));
    }
}
