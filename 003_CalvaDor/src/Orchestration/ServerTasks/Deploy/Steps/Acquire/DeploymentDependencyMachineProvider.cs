/*
 * Works out which machines must receive one package or dependency for a single action in an
 * execution plan. The result is a mix of worker lease requests and entries for the targets
 * themselves. GetMachinesRequiringPackage reads the action's target roles and finds the matching
 * targets. It resolves an optional worker pool and picks a worker lease cap. It then asks the
 * action handler whether acquisition runs on one worker with no target context, on a worker for
 * each target, or on each target directly. CreateWorkerLeaseRequests turns the worker-bound cases
 * into mapped lease requests. The only shared state is the static cap, read once from the
 * environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Packages;
using Octopus.Core.Properties;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Targets.Tasks;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class DeploymentDependencyMachineProvider : IDeploymentDependencyMachineProvider
    {
        /// <summary>
        /// Read once when the type is first used. GetValueOrDefault(0) gives 0 when the environment
        /// variable yields no value. This cap is only used when the plan's own variables set none.
        /// </summary>
        static readonly int EnvLeaseCap = EnvironmentVariables.TryGet<int>("OCTOPUS__WorkerLeases__LeaseCap").GetValueOrDefault(0);

        private readonly IExecutionsDeploymentTargetFinder machineFinder;
        private readonly IActionHandlerRegistry actionHandlers;
        private readonly IWorkerPoolProvider workerPoolProvider;
        private readonly IWorkerPoolsProvider workerPoolsProvider;
        private readonly ILogger logger;

        public DeploymentDependencyMachineProvider(
            IExecutionsDeploymentTargetFinder machineFinder,
            IActionHandlerRegistry actionHandlers,
            IWorkerPoolProvider workerPoolProvider,
            IWorkerPoolsProvider workerPoolsProvider,
            ILogger logger
        )
        {
            this.machineFinder = machineFinder;
            this.actionHandlers = actionHandlers;
            this.workerPoolProvider = workerPoolProvider;
            this.workerPoolsProvider = workerPoolsProvider;
            this.logger = logger;
        }

        public async Task<ICollection<IMachineRequiringPackage>> GetMachinesRequiringPackage(
            ExecutionPlan deploymentPlan,
            ExecutionAction action,
            Octopus.Core.Model.Variables.ImmutableVariableDictionary actionVariables,
            List<PackageIdentity> packagesIdsToConsiderForAcquisition,
            DependencyIdentity identity,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // An empty role list means no deployment targets are queried at all.
            var targetRoles = actionVariables.GetStrings(SpecialVariables.Action.TargetRoles);

            List<ExecutionsDeploymentTarget> targetsForThisAction;
            // With no roles the target list stays empty, so the per-target steps below produce
            // nothing.
            if (targetRoles.Any())
            {
                targetsForThisAction = await machineFinder.FindAll(deploymentPlan.CreateDeploymentTargetCriteria(new MessageContracts.ReferenceCollection(targetRoles)), cancellationToken);
            }
            else
            {
                targetsForThisAction = new List<ExecutionsDeploymentTarget>();
            }

            // Null when the action names no pool; workerPoolId then stays null and is passed
            // unchanged into every lease request.
            var workerPoolIdOrName = action.ResolveWorkerPoolIdOrName(actionVariables);

            WorkerPoolId? workerPoolId = null;
            if (workerPoolIdOrName != null)
            {
                workerPoolId = await workerPoolProvider.GetWorkerPoolIdFromNameOrId(workerPoolIdOrName, cancellationToken);
                // A pool name or id that resolves to nothing fails the activity. Before throwing,
                // the id and name of every known pool is logged under the task log correlation id,
                // so the mismatch can be compared.
                if (workerPoolId == null)
                {
                    logger.ForContext("TaskLogCorrelationId", taskLog.CorrelationId)
                          .Information("During an execution the worker pool: {WorkerPoolIdOrName} could not be found, available worker pools {WorkerPools}",
                              workerPoolIdOrName,
                              (await workerPoolsProvider.GetAllWorkerPools(cancellationToken)).Select(wp => (wp.Id, wp.Name)));

                    throw new ActivityFailedException($"Could not find worker pool: {workerPoolIdOrName}.");
                }
            }

            // The deployment variable wins over the environment value. For example, a manifest
            // value of 5 with an environment value of 10 gives 5. With neither set, the cap is 0.
            var deploymentWorkerLeaseCap = deploymentPlan.Manifest.Variables.ToDictionary().GetInt32(SpecialVariables.Deployment.WorkerLeaseCap);
            var workerLeaseCap = deploymentWorkerLeaseCap ?? EnvLeaseCap;

            var actionHandler = actionHandlers.GetHandler(action.ActionType, action.StepPackageVersion);
            // In the context-free case the targets are ignored and exactly one lease request is
            // returned, with a null target and useTargetAsContext false.
            if (action.WillAcquirePackageOnSingleWorkerWithNoContext(actionHandler, targetRoles, targetsForThisAction, actionVariables))
            {
                return CreateWorkerLeaseRequests(action, workerPoolId, packagesIdsToConsiderForAcquisition, new List<ExecutionsDeploymentTarget?> { null }, workerLeaseCap, false, identity).ToList();
            }

            // ToDictionary throws if the same target appears twice under its equality rules.
            var targetRunsOnWorkerLookup = targetsForThisAction.ToDictionary(dt => dt, dt => action.WillAcquirePackageOnAWorker(actionHandler, dt, actionVariables));

            // Only targets flagged true get a lease request, and useTargetAsContext is true so
            // each lease carries its target.
            var deploymentTargetPackageWorkerAcquisitions = CreateWorkerLeaseRequests(action, workerPoolId, packagesIdsToConsiderForAcquisition, targetRunsOnWorkerLookup.Where(x => x.Value).Select(x => x.Key), workerLeaseCap, true, identity);

            // collecting MachinesRequiringPackageAcquisition for machines that don't run on worker and NOT container - targets never have a worker leases
            var deploymentTargetPackageDownloads = targetsForThisAction.Where(t => !targetRunsOnWorkerLookup[t])
                                                                .Where(t => identity is not ContainerPackageIdentity || !t.Endpoint.AcquiresContainerDependencies)
                                                                .Select(t => new MachineRequiringPackage(t, t));

            // Lease requests come first, then direct target entries. A worker-flagged target never
            // also appears as a direct entry.
            return deploymentTargetPackageWorkerAcquisitions.Concat(deploymentTargetPackageDownloads).ToList();
        }

        /// <summary>
        /// Every request shares the action id, identity, pool, package list, cap and context flag;
        /// only the target differs. Both ToList calls run the projection eagerly, so the result is
        /// fully built before it is returned.
        /// </summary>
        private static IEnumerable<IMachineRequiringPackage> CreateWorkerLeaseRequests(ExecutionAction action, WorkerPoolId? workerPoolId, List<PackageIdentity> packagesIdsToConsiderForAcquisition, IEnumerable<ExecutionsDeploymentTarget?> targets, int workerLeaseCap, bool useTargetAsContext, DependencyIdentity identity)
        {
            return targets.Select(
                                  target =>
                                      new WorkerLeaseRequestForMachineRequiringPackage(action.Id, identity, workerPoolId, packagesIdsToConsiderForAcquisition,
                                                                                       target, workerLeaseCap, useTargetAsContext)).ToList()
                          .Select(MapFromWorkerLeaseRequestForMachineRequiringPackageToExecutionsWorkerLeaseRequestForMachineRequiringPackage.Map).ToList();
        }
    }
}
