/*
 * Acquires every planned package on each target machine in parallel and records where each package
 * landed. Run first builds one acquirer per distinct feed, package and version, then one task for
 * each pairing of an acquisition with a machine whose roles overlap its target roles. Each task
 * fills in feed details from the store, has a worker for its machine stage the package through the
 * matching acquirer, and stores the result in a shared map keyed by action and machine. After the
 * tasks, the package ids are saved on the project and the map's path variables are added to the
 * manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Logging;
using Octopus.Core.Packages;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker;
using Octostache;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class AcquisitionService : IAcquisitionService
    {
        private readonly ILog log = Log.Octopus();
        readonly ITaskContext taskContext;
        readonly IMachineFinder machineFinder;
        readonly IWorkerFactory workerFactory;
        readonly IRelationalStore store;
        readonly IPackageDownloader downloader;
        /// <summary>
        /// Holds one grouped log block per machine id, matched case-insensitively; it lives on the
        /// service, so its entries persist across Run calls.
        /// </summary>
        readonly IDictionary<string, LogCorrelator> machineLoggers = new Dictionary<string, LogCorrelator>(StringComparer.OrdinalIgnoreCase);

        public AcquisitionService(ITaskContext taskContext, IMachineFinder machineFinder, IWorkerFactory workerFactory, IRelationalStore store, IPackageDownloader downloader)
        {
            this.taskContext = taskContext;
            this.machineFinder = machineFinder;
            this.workerFactory = workerFactory;
            this.store = store;
            this.downloader = downloader;
        }

        public StagedPackageMap Run(AcquisitionPlan acquisitionPlan, int? parallelism)
        {
            var acquirers = CreatePackageAcquirers(acquisitionPlan.PackageAcquisitions);

            var acquireTasks = CreateAcquireTaskPerPackageAndMachineCombination(acquisitionPlan);

            var map = new StagedPackageMap();

            // Each task finds its acquirer by the acquisition's unique source key, so several
            // acquisitions of one package share one acquirer; the variables are resolved for the
            // task's machine.
            OctoParallel.ForEach(acquireTasks, parallelism, t => AcquirePackages(
                t.Item1,
                t.Item2,
                acquirers.Find(pa => pa.PackageAcquisitionKey == t.Item2.GetUniqueSourcePackageKey()),
                map,
                acquisitionPlan.Manifest.GetVariableDefinitions(null, t.Item1)), taskContext.CancellationToken);

            log.Info("All packages have been downloaded");

            StoreProjectUsedPackages(acquisitionPlan.Deployment.ProjectId, map);

            // Each PackageFilePath declaration, scoped to its action and machine, joins the
            // manifest's variable set.
            map.ContributeVariables(acquisitionPlan.Manifest.ManifestVariableSet.Variables);

            return map;
        }

        /// <summary>
        /// Currently we are only ever using OctoParallel.ForEach, hence the unplanned tasks.
        /// </summary>
        IEnumerable<Planned<Tuple<Machine, PackageAcquisition>>> CreateAcquireTaskPerPackageAndMachineCombination(AcquisitionPlan acquisitionPlan)
        {
            // The candidates are the machines in the deployment's environment, narrowed by the
            // deployment's specific machine ids.
            var machineList = machineFinder.FindAll(new MachineCriteria().LimitByEnvironments(acquisitionPlan.Deployment.EnvironmentId).LimitByMachinesUnlessEmpty(acquisitionPlan.Deployment.SpecificMachineIds));

            var tasks = new List<Planned<Tuple<Machine, PackageAcquisition>>>();
            foreach (var packageAcquisition in acquisitionPlan.PackageAcquisitions)
            {
                // A machine qualifies when it shares at least one role with the acquisition's
                // target roles: a machine with roles web and db, checked against the target role
                // web, matches.
                var machinesForThisPackage = machineList.Where(m => m.Roles.Overlaps(packageAcquisition.TargetRoles)).ToList();
                if (machinesForThisPackage.Count == 0)
                {
                    log.VerboseFormat("Package {0} does not need to be downloaded on any machines", packageAcquisition.Package);
                    continue;
                }
                // Ensures each machine only gets one logger, rather than
                // one per package.
                machineLoggers.AddRange(
                    machinesForThisPackage
                        .Where(machine => !(machineLoggers.ContainsKey(machine.Id)))
                        .Select(machine => new { machine, logger = log.PlanGroupedBlock(machine.Name)})
                        .Select(a => new { a.machine.Id, a.logger })
                        .ToDictionary(kvp => kvp.Id, kvp => kvp.logger)
                 );

                // Creates one unplanned task per machine, labelled with the machine name and
                // logging into that machine's shared block.
                tasks.AddRange(machinesForThisPackage
                    .Select(machine =>
                        Planned.CreateUnplannedGroup(new Tuple<Machine, PackageAcquisition>(machine, packageAcquisition),
                        machine.Name,
                        machineLoggers[machine.Id]))
                );
            }
            return tasks;
        }

        List<PackageToAcquire> CreatePackageAcquirers(List<PackageAcquisition> packageAcquisitions)
        {
            // The key holds feed Id, package Id and version as separate parts, so two acquisitions
            // for the same package and version from the same feed collapse into the first one.
            var distinctPackageAcquisitions = packageAcquisitions
                .Select(acquisition => new { acquisition, key = new { FeedId = acquisition.Feed.Id, acquisition.Package.PackageId, Version = Convert.ToString(acquisition.Package.Version) } })
                .GroupBy(a => a.key, a => a.acquisition)
                .Select(g => g.First());

            // Each acquirer gets the feed record loaded from the store and the acquisition's
            // unique source key, which Run uses to find the acquirer for each task.
            var acquirers = new List<PackageToAcquire>();
            foreach (var packageAcquisition in distinctPackageAcquisitions)
            {
                var acquirer = new PackageToAcquire(downloader, packageAcquisition.Package, GetFeed(packageAcquisition.Feed.Id), packageAcquisition.PackageCachePolicy, packageAcquisition.GetUniqueSourcePackageKey());
                acquirers.Add(acquirer);
            }
            return acquirers;
        }

        void AcquirePackages(Machine machine, PackageAcquisition acquisition, PackageToAcquire packageToAcquire, StagedPackageMap map, VariableDictionary variables)
        {
            // Copies the feed's URI and credentials onto the acquisition before staging; tasks for
            // the same acquisition on different machines write the same values.
            GetFeedProperties(acquisition);
            var worker = workerFactory.CreateWorker(machine);
            var stagedPackage = worker.StagePackage(acquisition, packageToAcquire, variables);
            map.Set(acquisition.ActionId, machine.Id, stagedPackage);
        }

        /// <summary>
        /// Sets the acquisition's Feed.FeedUri, FeedUsername and
        /// FeedPassword properties from the acquisition's Feed.Id to get from
        /// the database.
        /// </summary>
        void GetFeedProperties(PackageAcquisition acquisition)
        {
            var feed = GetFeed(acquisition.Feed.Id);
            acquisition.Feed.FeedUri = feed.FeedUri;
            acquisition.Feed.FeedUsername = feed.Username;
            acquisition.Feed.FeedPassword = feed.Password;
        }

        /// <summary>
        /// Loads the project, adds every distinct package id in the map to its used packages, and
        /// saves it in one committed transaction.
        /// </summary>
        void StoreProjectUsedPackages(string projectId, StagedPackageMap map)
        {
            using (var transaction = store.BeginTransaction())
            {
                var project = transaction.Load<Core.Model.Projects.Project>(projectId);

                foreach (var package in map.GetUniquePackageIds())
                    project.UsedPackages.Add(package);

                transaction.Update(project);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Opens its own transaction on each call, so it runs once per distinct acquisition when
        /// the acquirers are built and again for every task.
        /// </summary>
        Core.Model.NuGet.Feed GetFeed(string feedId)
        {
            using (var transaction = store.BeginTransaction())
            {
                return transaction.LoadRequired<Core.Model.NuGet.Feed>(feedId);
            }
        }
    }
}
