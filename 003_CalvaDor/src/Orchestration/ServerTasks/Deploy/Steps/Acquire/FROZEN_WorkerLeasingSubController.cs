/*
 * Turns each dependency that an action needs before leasing into a dependency record after
 * leasing, by working out which machines need it. For each dependency, GetMachinesRequiringPackage
 * walks its required machines. Worker lease requests go to AllocateWorkerForTargets, which asks
 * the leaser factory for a worker and records it in a map of workers keyed by worker id. Machines
 * that are already known are passed through unchanged. Failing to obtain any worker marks the
 * dependency as needed on the server. Dependencies are handled one after another, each awaited
 * before the next, and LeaseWorkers builds package or git resource records from the results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

// This is a copy of WorkerLeasingSubController, because the original version will push a copy of packages
// to the HTTP Worker, which (a) we wanted to stop doing and (b) broke the download APIs we now have.

public class FROZEN_WorkerLeasingSubController
{
    /// <summary>
    /// Source of workers; a null result from GetOrLeasePackageWorker is treated as "no worker",
    /// which pushes the dependency onto the server.
    /// </summary>
    readonly IWorkerLeaserFactory leaserFactory;

    public FROZEN_WorkerLeasingSubController(IWorkerLeaserFactory leaserFactory)
    {
        this.leaserFactory = leaserFactory;
    }

    /// <summary>
    /// Results keep the input order, but a package dependency needed neither on the server nor on
    /// any machine is left out, so the output can be shorter than the input. A dependency of any
    /// other type throws ArgumentException, but only after its machines have been resolved and
    /// workers leased.
    /// </summary>
    public async Task<IReadOnlyList<DependencyRequiredByAction>> LeaseWorkers(
        IReadOnlyList<DependencyRequiredByActionBeforeLeasing> dependenciesRequiredByActionsBeforeLeasings,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var dependencyRequiredByActions = new List<DependencyRequiredByAction>();
        foreach (var dependencyRequiredByActionBeforeLeasing in dependenciesRequiredByActionsBeforeLeasings)
        {
            // Machine resolution runs before the type switch, so NoPackage dependencies also go
            // through worker leasing, and those results are then ignored for that case.
            var (useOnServer, machinesRequiringPackages) = await GetMachinesRequiringPackage(dependencyRequiredByActionBeforeLeasing, taskLog, cancellationToken);

            switch (dependencyRequiredByActionBeforeLeasing)
            {
                case PackageRequiredByActionBeforeLeasing packageRequiredByActionBeforeLeasing:
                {
                    // A download to the server is possible only when at least one machine needs
                    // the package and the dependency allows downloading to machines. For example,
                    // useOnServer true with no machines gives false here, but the entry is still
                    // kept.
                    var mightDownloadToServer = machinesRequiringPackages.Any() && packageRequiredByActionBeforeLeasing.MightDownloadToMachines;
                    if (useOnServer || machinesRequiringPackages.Any())
                    {
                        var packageRequiredByAction = new PackageRequiredByAction(
                            packageRequiredByActionBeforeLeasing.ActionPackageReference,
                            packageRequiredByActionBeforeLeasing.PackageIdentity,
                            mightDownloadToServer,
                            useOnServer,
                            packageRequiredByActionBeforeLeasing.IsRawScripting,
                            machinesRequiringPackages);

                        dependencyRequiredByActions.Add(packageRequiredByAction);
                    }

                    break;
                }
                // Always added, with both flags false and no machines, so this entry survives
                // where an unneeded package would be dropped.
                case NoPackageRequiredByActionBeforeLeasing noPackageRequiredByActionBeforeLeasing:
                {
                    var packages = new PackageRequiredByAction(
                        noPackageRequiredByActionBeforeLeasing.ActionPackageReference,
                        noPackageRequiredByActionBeforeLeasing.Identifier,
                        false,
                        false,
                        noPackageRequiredByActionBeforeLeasing.IsRawScripting,
                        Array.Empty<MachineRequiringPackage>());

                    dependencyRequiredByActions.Add(packages);
                    break;
                }
                // Always added, even when the resource is needed neither on the server nor on any
                // machine.
                case GitResourceRequiredByActionBeforeLeasing gitResourceRequiredByActionBeforeLeasing:
                {
                    var gitResourceRequiredByAction = new GitResourceRequiredByAction(
                        gitResourceRequiredByActionBeforeLeasing.ActionPackageReference,
                        gitResourceRequiredByActionBeforeLeasing.Identifier,
                        useOnServer,
                        machinesRequiringPackages);

                    dependencyRequiredByActions.Add(gitResourceRequiredByAction);
                    break;
                }
                default:
                    throw new ArgumentException("Unexpected type");
            }
        }

        return dependencyRequiredByActions;
    }

    /// <summary>
    /// Returns two things: whether any lease attempt found no worker, and the machines. Leased
    /// workers come first, one per worker id compared without case and in the dictionary's
    /// enumeration order. Machines passed through follow in input order.
    /// </summary>
    async Task<(bool isRequiredOnServer, List<MachineRequiringPackage> machinesRequiringPackages)> GetMachinesRequiringPackage(
        DependencyRequiredByActionBeforeLeasing dependencyRequiredByActionBeforeLeasing,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        //needs to be atomic since we kick worker leasing off in parallel now
        var actionToWorkerMap = new ConcurrentDictionary<string, MachineRequiringPackage>(StringComparer.OrdinalIgnoreCase);
        // Machines passed through are not deduplicated against each other or against leased
        // workers.
        var machinesRequiringPackages = new List<MachineRequiringPackage>();

        var isRequiredOnServer = false;

        foreach (var machineRequiringLeasing in dependencyRequiredByActionBeforeLeasing.RequiredOnMachines)
        {
            switch (machineRequiringLeasing)
            {
                // This case is tested first, so a value matching both patterns is leased rather
                // than passed through.
                case WorkerLeaseRequestForMachineRequiringPackage workerLeaseRequestForMachineRequiringPackage:
                {
                    var requiredOnServer = await AllocateWorkerForTargets(dependencyRequiredByActionBeforeLeasing.ActionId,
                        workerLeaseRequestForMachineRequiringPackage.WorkerPoolId,
                        workerLeaseRequestForMachineRequiringPackage.PackagesIdsToConsiderForAcquisition,
                        workerLeaseRequestForMachineRequiringPackage.Target,
                        workerLeaseRequestForMachineRequiringPackage.WorkerLeaseCap,
                        workerLeaseRequestForMachineRequiringPackage.UseTargetAsContext,
                        taskLog,
                        workerLeaseRequestForMachineRequiringPackage.Identity,
                        cancellationToken,
                        actionToWorkerMap);

                    // Results are OR-ed, so one failed lease among several makes the whole
                    // dependency need the server; for example, results false, true, false give
                    // true.
                    isRequiredOnServer |= requiredOnServer;
                    break;
                }
                case MachineRequiringPackage machineRequiringPackage:
                {
                    machinesRequiringPackages.Add(machineRequiringPackage);
                    break;
                }
                default:
                    throw new ArgumentException("Unexpected type");
            }
        }

        // Leased workers are listed ahead of the machines that were passed through.
        var machinesRequiringPackagesList = actionToWorkerMap.Values
            .Concat(machinesRequiringPackages)
            .ToList();
        
        return (isRequiredOnServer, machinesRequiringPackagesList);
    }
    
    /// <summary>
    /// Leases a worker for one target and returns true only when no worker was obtained. Otherwise
    /// it returns false, whether the worker was recorded in the shared map or skipped.
    /// </summary>
    async Task<bool> AllocateWorkerForTargets(
        string actionId,
        WorkerPoolId workerPoolId,
        List<PackageIdentity> packagesIdsToConsiderForAcquisition,
        ExecutionsDeploymentTarget executionsDeploymentTarget,
        int workerLeaseCap,
        bool useTargetAsContext,
        ITaskLog taskLog,
        DependencyIdentity identity,
        CancellationToken cancellationToken,
        ConcurrentDictionary<string, MachineRequiringPackage> actionToWorkerMap)
    {
        var requiredOnServer = false;

        var worker = await leaserFactory.GetOrLeasePackageWorker(actionId, workerPoolId, packagesIdsToConsiderForAcquisition, executionsDeploymentTarget, workerLeaseCap, taskLog, cancellationToken);

        if (worker == null)
        {
            requiredOnServer = true;
            return requiredOnServer;
        }

        // A skipped worker is not added to the map, so it never appears as a machine needing the
        // package, and the server is not flagged either.
        if (worker.Endpoint.AcquiresContainerDependencies && identity is ContainerPackageIdentity)
        {
            // Skip workers which acquire their own container packages at runtime, as the feed credentials are not available here
            taskLog.Verbose($"Package {identity.Id} will not be acquired now; the selected worker '{worker.Name}' is configured to acquire it at execution time");
            return requiredOnServer;
        }

        // Several targets that lease the same worker share one entry. Under contention the factory
        // may run more than once, but only one value is stored.
        var machine = actionToWorkerMap.GetOrAdd(worker.Id, _ => new MachineRequiringPackage(worker));

        // A null target adds no context, even when target context is requested.
        if (useTargetAsContext && executionsDeploymentTarget != null)
        {
            //It's fine lock here as this is rare and will only ever have a few items
            lock (machine)
            {
                // The entry may be shared across concurrent calls, so its InContextOf collection
                // is changed only while the entry is locked.
                machine.InContextOf.Add(executionsDeploymentTarget);
            }
        }

        return requiredOnServer;
    }
}
