/*
 * Turns a deployment plan into lazily yielded acquisition tasks. It first yields one server
 * download task per distinct package identifier needed on the CalvaDor, then machine tasks per
 * package, target and raw-scripting flag. Packages already recorded in plan.State.AcquiredPackages
 * for the server or a given machine are filtered out, so planning again skips completed
 * acquisitions. Because PlanTasks is an iterator, nothing runs until the caller enumerates it, and
 * one downloader built per enumeration is shared by every task. Log groups are memoised on the
 * planner: one for the CalvaDor and one per target name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Deployments;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class AcquisitionTaskPlanner : IAcquisitionTaskPlanner
    {
        readonly ILogWithContext log = Log.Octopus();

        readonly IMachineFinder machineFinder;
        readonly IWorkerFactory workerFactory;
        readonly IMachineService machineService;
        readonly IMachineWideMutex machineWideMutex;
        /// <summary>
        /// Lazy, so the CalvaDor log group is created only when the first server task is yielded.
        /// </summary>
        readonly Lazy<LogContext> serverLogContext;
        /// <summary>
        /// Keyed by target name, so every task for a given machine name lands in the same log group
        /// across calls to PlanTasks.
        /// </summary>
        readonly ConcurrentDictionary<string, LogContext> deploymentTargetLogContextMemento = new ConcurrentDictionary<string, LogContext>();
        private readonly IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory;

        public AcquisitionTaskPlanner(
            IMachineFinder machineFinder,
            IWorkerFactory workerFactory,
            IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory,
            IMachineService machineService,
            IMachineWideMutex machineWideMutex)
        {
            this.machineFinder = machineFinder;
            this.workerFactory = workerFactory;
            this.deploymentPackageDownloaderFactory = deploymentPackageDownloaderFactory;
            this.machineService = machineService;
            this.machineWideMutex = machineWideMutex;

            serverLogContext = new Lazy<LogContext>(() => log.PlanGroupedBlock("CalvaDor"));
        }

        public IEnumerable<Planned<IAcquisitionTask>> PlanTasks(DeploymentPlan plan)
        {
            log.Info("Making a list of packages to acquire");
            var packagesRequiredByActions = RequiredPackageList.CreateFromPlan(plan, machineFinder);
            // The deployment's force-download flag is fixed into this one downloader, which is
            // shared by server and machine tasks alike.
            var packageDownloader = deploymentPackageDownloaderFactory.CreatePackageDownloader(plan.Deployment.ForcePackageDownload, log.CurrentContext);

            // An empty list ends the sequence before any server or target grouping.
            if (!packagesRequiredByActions.Any())
            {
                log.Info("No packages are required by any steps");
                yield break;                // Nothing here
            }

            // Server and target needs are independent, so one action can appear in both lists,
            // e.g. when its roles match both CommunicationStyle.None machines and remote machines.
            var serverRequired = packagesRequiredByActions.Where(p => p.IsRequiredOnServer).ToArray();
            if (serverRequired.Any())
            {
                // Grouping by identifier yields one task per package: three actions needing the
                // same id, version and feed give a single task carrying all three action ids, and
                // the tasks are sorted by identifier.
                var serverPackageTasks = serverRequired
                        .GroupBy(p => p.Identifier)
                        .Where(group => !plan.State.AcquiredPackages.HasPackageBeenAcquiredForServer(group.Key))
                    .Select(group => new AcquireServerPackageTask(group.Key, group.Select(p => p.ActionId).ToArray(), packageDownloader, machineWideMutex))
                    .OrderBy(t => t.PackageIdentifier).ToArray();

                foreach (var task in serverPackageTasks)
                {
                    yield return Planned.CreateUnplannedGroup<IAcquisitionTask>(task, task.ToString(), GetServerLogContext());
                }
            }
            else
            {
                log.Verbose("No packages are required on the CalvaDor");
            }

            // Target planning runs whether or not any server tasks were yielded.
            var targetRequired = packagesRequiredByActions.Where(p => p.RequiredOnDeploymentTargets.Any()).ToArray();
            if (!targetRequired.Any())
            {
                log.Verbose("No packages are required on any deployment targets");

                yield break;
            }

            var variables = plan.Manifest.GetVariableDefinitions();
            var context = PackageAcquisitionContext.Build(variables);
            // Delta compression defaults to enabled when the variable is absent.
            var deltaCompressionEnabled = variables.GetFlag(SpecialVariables.Acquire.DeltaCompressionEnabled, true);
            log.Info($"Delta compression is {(deltaCompressionEnabled ? "enabled" : "disabled")} for package transfers from the CalvaDor to deployment targets");

            foreach (var actionPackageGroup in targetRequired.GroupBy(p => p.Identifier).OrderBy(g => g.Key))
            {
                var packageIdentifier = actionPackageGroup.Key;

                // Several actions can name the same machine, so targets are de-duplicated by Id,
                // sorted by name, and dropped if the package is already recorded as acquired for
                // that machine.
                var allRequiredTargets = actionPackageGroup
                    .SelectMany(p => p.RequiredOnDeploymentTargets)
                    .GroupBy(target => target.Id)
                    .Select(targets => targets.First())
                    .OrderBy(target => target.Name)
                    .Where(target => !plan.State.AcquiredPackages.HasPackageBeenAcquiredForMachine(packageIdentifier, target.Id))
                    .ToArray();

                foreach (var target in allRequiredTargets)
                {
                    // Only this group's actions that list this target decide its settings, so one
                    // package can be pushed to one target and downloaded directly on another.
                    var requiredPackages = actionPackageGroup.Where(p => p.RequiredOnDeploymentTargets.Any(t => t.Id == target.Id)).ToArray();

                    var downloadOnDeploymentTarget = CalculateDownloadOnDeploymentTarget(packageIdentifier, requiredPackages, target);

                    // Raw-scripting and normal actions get separate tasks for the same package and
                    // target, giving at most two tasks per pair.
                    foreach (var packagesForScriptType in requiredPackages.GroupBy(p => p.IsRawScripting))
                    {
                        var actionIds = packagesForScriptType.Select(p => p.ActionId).ToArray();
                        var task = new AcquireMachinePackageTask(
                            packageIdentifier,
                            target,
                            plan.Project,
                            packageDownloader,
                            downloadOnDeploymentTarget,
                            deltaCompressionEnabled,
                            packagesForScriptType.Key,
                            actionIds,
                            context,
                            workerFactory,
                            machineService,
                            machineWideMutex);

                        yield return Planned.CreateUnplannedGroup<IAcquisitionTask>(task, task.ToString(), GetDeploymentTargetLogContext(target));
                    }
                }
            }
        }

        private LogContext GetServerLogContext()
        {
            return serverLogContext.Value;
        }

        private LogContext GetDeploymentTargetLogContext(Machine target)
        {
            // The factory runs only when the name has no group yet, so later tasks on that target
            // reuse it.
            return deploymentTargetLogContextMemento.GetOrAdd(target.Name, (name) => log.PlanGroupedBlock(name));
        }

        /// <summary>
        /// Any single action asking for on-target download wins, unless the package comes from the
        /// built-in feed, which is always pushed from the CalvaDor. Example: two actions, one true
        /// and one false, on an external feed return true and log the mixed case; on the built-in
        /// feed they return false.
        /// </summary>
        bool CalculateDownloadOnDeploymentTarget(PackageIdentifier packageIdentifier, PackageRequiredByAction[] requiredPackages, Machine target)
        {
            var downloadOnDeploymentTarget = requiredPackages.Any(p => p.DownloadOnDeploymentTarget);

            // The built-in feed id is matched case-insensitively.
            if (downloadOnDeploymentTarget && packageIdentifier.FeedId.Equals(Feed.BuiltInId, StringComparison.OrdinalIgnoreCase))
            {
                log.Verbose($"The package '{packageIdentifier.PackageId}' is configured for download on '{target.Name}', but uses the built-in feed. The setting will be ignored and the package will be pushed from the CalvaDor to the '{target.Name}'.");
                downloadOnDeploymentTarget = false;
            }
            else if (requiredPackages.GroupBy(p => p.DownloadOnDeploymentTarget).Count() > 1)
            {
                // Only logs here; the value is already true because Any found at least one true
                // entry.
                log.Verbose($"The package '{packageIdentifier}' is configured to download directly to '{target.Name}' in some steps, and to push from the CalvaDor to '{target.Name}' in other steps. Going to choose the non-default option and download directly to '{target.Name}'.");
            }

            return downloadOnDeploymentTarget;
        }
    }
}
