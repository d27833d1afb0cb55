/*
 * Runs the "Upgrade" server task, which brings the agents on deployment targets and workers up to
 * date. GetApplicableMachines picks the machines from the task arguments and then drops disabled,
 * non-upgradable or unavailable ones. GetMachinePlans gives each machine its own log block.
 * PerformTask then gates each machine before handing it to the base class. A deployment target
 * must have no queued or executing deployments. A worker must hold no task leases other than the
 * one this task takes for itself. Both gates poll every 30 seconds for up to 10 minutes and then
 * fail. CustomMachineAction sends Kubernetes agents to the Kubernetes upgrade manager and every
 * other machine to a TentacleUpgradeMediator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Accounts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.DeploymentTargets;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.Tasks;
using CalvaDor.Orchestration.Targets.Tentacles;
using CalvaDor.Orchestration.Workers;
using Octopus.Time;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Upgrade
{
    /// <summary>
    /// Binds this controller to the task name "Upgrade" and its argument type; Cleanup passes the
    /// same name to PerformCleanup.
    /// </summary>
    [TaskController("Upgrade", typeof(UpgradeTaskArguments))]
    public class UpgradeTaskController : MachineTaskController
    {
        /// <summary>
        /// Polling interval for both blocking checks; with the 10-minute timeout this gives about
        /// 20 rechecks before the task gives up.
        /// </summary>
        static readonly TimeSpan SleepBetweenBlockCheck = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Longest a machine's upgrade will wait for running deployments or other worker leases
        /// before throwing ActivityFailedException.
        /// </summary>
        static readonly TimeSpan UpgradeTaskBlockTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Supplies RestrictedTo, EnvironmentId, WorkerPoolId and MachineIds, which together decide
        /// which machines GetApplicableMachines returns.
        /// </summary>
        readonly UpgradeTaskArguments arguments;
        readonly ITaskContext taskContext;
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLogStack taskLogStack;
        readonly IClock clock;
        readonly ISleep sleep;
        readonly ITentacleUpgradePackageStore tentacleUpgradePackageStore;
        readonly IAdHocActionDispatcher adHocActionDispatcher;
        readonly IMachineService machineService;
        readonly IKubernetesAgentUpgradeManager kubernetesAgentUpgradeManager;
        readonly IEndpointService endpointService;

        public UpgradeTaskController(
            UpgradeTaskArguments arguments,
            ITaskContext taskContext,
            IClock clock,
            ISleep sleep,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLogStack taskLogStack,
            ITentacleUpgradePackageStore tentacleUpgradePackageStore,
            IMachineHealthProviderFactory healthProviderFactory,
            IHealthCheckCleanUnavailableMachines cleanUnavailableMachines,
            IAdHocActionDispatcher adHocActionDispatcher,
            IMachineService machineService,
            IKubernetesAgentUpgradeManager kubernetesAgentUpgradeManager,
            IHealthResultSummaryLogger healthResultSummaryLogger,
            IEndpointService endpointService)
            : base(taskLogFactory, healthProviderFactory, unitOfWorkExecutor, taskLogStack, cleanUnavailableMachines, healthResultSummaryLogger)
        {
            this.arguments = arguments;
            this.taskContext = taskContext;
            this.clock = clock;
            this.sleep = sleep;
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
            this.tentacleUpgradePackageStore = tentacleUpgradePackageStore;
            this.adHocActionDispatcher = adHocActionDispatcher;
            this.machineService = machineService;
            this.kubernetesAgentUpgradeManager = kubernetesAgentUpgradeManager;
            this.endpointService = endpointService;
        }

        protected override string AffectedMachineCountMessage => "{0:n0} {0:p:machine} will be upgraded to the latest Tentacle version.";

        protected override string NoMachinesMessage => "No machines need to be upgraded";

        protected override string ProgressMessage => "{0:n0} of {1:n0} machines upgraded";

        protected override string FatalSummaryMessage => "One or more deployment targets were not upgraded. Please see the output Log for details.";

        protected override string ExceptionMessage => "At least one machine was not successfully upgraded.";

        /// <summary>
        /// Wraps each machine in a future log block named after it, so each machine's upgrade
        /// output is grouped under its own heading.
        /// </summary>
        protected override IEnumerable<Planned<Machine>> GetMachinePlans(List<Machine> availableMachines, ITaskLog taskLog)
        {
            return availableMachines.Select(machine => Planned.CreateFutureBlock(machine, machine.Name, taskLog, taskLogFactory));
        }

        /// <summary>
        /// Builds the machine list in one unit of work. Candidates are chosen by RestrictedTo,
        /// optionally narrowed to an environment or pool, then to MachineIds. Disabled machines are
        /// then removed, and finally those failing CanPerformUpgrade.
        /// </summary>
        protected override async Task<List<Machine>> GetApplicableMachines(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            return await UnitOfWorkExecutor.Execute<IDocumentStore<StaticDeploymentEnvironment, string>, IReadOnlyDocumentStore<DeploymentTarget, string>, IReadOnlyDocumentStore<Worker, string>, IDocumentStore<WorkerPool, string>, List<Machine>>(
                async (deploymentEnvironmentDocumentStore, deploymentTargetDocumentStore, workerDocumentStore, workerPoolDocumentStore, ct) =>
                {
                    // Every branch of the switch assigns this before it is read by the logging and
                    // filtering after the switch.
                    IReadOnlyList<Machine> machinesResult;

                    string environmentName = null;
                    string poolName = null;
                    List<DeploymentTarget> targets;
                    List<Worker> workers;
                    // Only the exact strings "DeploymentTargets" and "Workers" select one machine
                    // kind; any other value, null included, falls to default and takes both
                    // targets and workers.
                    switch (arguments.RestrictedTo)
                    {
                        case "DeploymentTargets":
                            {
                                // Without an EnvironmentId every deployment target is a candidate,
                                // and environmentName stays null so the log line below names all
                                // environments.
                                if (arguments.EnvironmentId != null)
                                {
                                    var environment = await deploymentEnvironmentDocumentStore.GetAsync(arguments.EnvironmentId.Value, ct);
                                    environmentName = environment.Name;
                                    // The whole target table is loaded through the full-table
                                    // cache and filtered by environment in memory, not in the
                                    // database query.
                                    machinesResult = (await deploymentTargetDocumentStore.WithFullTableCache().Query().ToListAsync(ct))
                                                     .FilterByEnvironment(environment)
                                                     .ToArray();
                                }
                                else
                                {
                                    machinesResult = await deploymentTargetDocumentStore.WithFullTableCache().Query().ToListAsync(ct);
                                }

                                // MachineIds intersects with the environment filter rather than
                                // replacing it. For example, an environment with 5 targets and
                                // MachineIds naming 2 ids, one of them in another environment,
                                // yields 1 machine.
                                if (arguments.MachineIds != null && arguments.MachineIds.Count > 0)
                                {
                                    taskLog.InfoFormat("Starting Tentacle upgrade for set of machines");

                                    machinesResult = machinesResult.AsQueryable()
                                                                   .FilterByIds(arguments.MachineIds)
                                                                   .ToArray();
                                }
                                else
                                {
                                    taskLog.Info(string.IsNullOrEmpty(environmentName) ? "Starting Tentacle upgrade for all environments" : "Starting Tentacle upgrade for deployment targets in " + environmentName);
                                }

                                break;
                            }
                        case "Workers":
                            {
                                // Worker counterpart of the environment branch: with no
                                // WorkerPoolId all workers are candidates and poolName stays null
                                // for the log line.
                                if (arguments.WorkerPoolId != null)
                                {
                                    var pool = await workerPoolDocumentStore.GetAsync(arguments.WorkerPoolId.Value, ct);
                                    poolName = pool.Name;
                                    machinesResult = (await workerDocumentStore.WithFullTableCache().Query().ToListAsync(ct))
                                                     .FilterByPool(pool)
                                                     .ToArray();
                                }
                                else
                                {
                                    machinesResult = await workerDocumentStore.WithFullTableCache().Query().ToListAsync(ct);
                                }

                                // As for targets, MachineIds narrows the pool-filtered set, so ids
                                // outside the chosen pool are dropped.
                                if (arguments.MachineIds != null && arguments.MachineIds.Count > 0)
                                {
                                    taskLog.InfoFormat("Starting Tentacle upgrade for set of machines");

                                    machinesResult = machinesResult.AsQueryable()
                                                                   .FilterByIds(arguments.MachineIds)
                                                                   .ToArray();
                                }
                                else
                                {
                                    taskLog.Info(string.IsNullOrEmpty(poolName) ? "Starting Tentacle upgrade for all worker pools" : "Starting Tentacle upgrade for workers in " + poolName);
                                }

                                break;
                            }
                        default:
                            // Both tables are loaded in full because this branch spans all
                            // environments and all worker pools.
                            targets = await deploymentTargetDocumentStore.WithFullTableCache().Query().ToListAsync(ct);
                            workers = await workerDocumentStore.WithFullTableCache().Query().ToListAsync(ct);

                            if (arguments.MachineIds != null && arguments.MachineIds.Count > 0)
                            {
                                taskLog.InfoFormat("Starting Tentacle upgrade for set of machines");

                                // Concat<Machine> treats targets and workers as their shared
                                // Machine base type so one id filter covers both lists.
                                machinesResult = targets.Concat<Machine>(workers).AsQueryable()
                                                        .FilterByIds(arguments.MachineIds)
                                                        .ToArray();
                            }
                            else
                            {
                                taskLog.Info("Starting Tentacle upgrade for all environments and all worker pools");

                                machinesResult = targets.Concat<Machine>(workers).ToArray();
                            }

                            break;
                    }

                    if (arguments.MachineIds != null && arguments.MachineIds.Count > 0)
                        taskLog.Verbose($"Upgrade was requested for {arguments.MachineIds.Count} machine{(arguments.MachineIds.Count == 1 ? "" : "s")}");
                    taskLog.Verbose($"Found {machinesResult.Count} matching machine{(machinesResult.Count == 1 ? "" : "s")}");
                    // Disabled machines are excluded before the upgrade check, and the difference
                    // in counts is logged only when something was removed.
                    var allMachines = machinesResult.Where(m => !m.IsDisabled).ToList();
                    if (machinesResult.Count - allMachines.Count > 0)
                        taskLog.Verbose($"Excluding {machinesResult.Count - allMachines.Count} of these machine{(machinesResult.Count == 1 ? "" : "s")} as they are disabled");
                    // Keeps machines that report they can be upgraded and are not known to be
                    // unavailable; see CanPerformUpgrade.
                    var applicableMachines = allMachines.Where(CanPerformUpgrade).ToList();
                    taskLog.Verbose($"Upgrade is required on {applicableMachines.Count} of these machine{(machinesResult.Count == 1 ? "" : "s")}");

                    return await Task.FromResult(applicableMachines);
                }, cancellationToken);
        }

        protected override async Task Cleanup(CancellationToken cancellationToken)
        {
            // Runs the shared server-task cleanup for the "Upgrade" task name inside its own unit
            // of work.
            await UnitOfWorkExecutor.Execute(async (IServerTaskCleaner serverTaskCleaner, CancellationToken ct) =>
            {
                await serverTaskCleaner.PerformCleanup("Upgrade", ct);
            }, cancellationToken);
        }

        /// <summary>
        /// Gates each machine before the base upgrade flow. Container-hosted Tentacles are skipped
        /// with an info message, targets wait for deployments to finish, and workers take a lease
        /// and wait until no other task holds one.
        /// </summary>
        protected override async Task PerformTask(Machine machine, CorrelationId correlationId, ProgressTracker progress, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            // The early return logs and skips the machine without raising an error; only Tentacle
            // endpoints are checked for a container.
            if (machine.Endpoint is TentacleEndpoint && machine.IsRunningInContainer == true)
            {
                var log = taskLogFactory.Get(correlationId);

                log.Info("The Tentacle is running in a container, so cannot be automatically upgraded. Re-configure the container to run a newer version of Tentacle.");
                return;
            }

            if (machine is DeploymentTarget)
            {
                // Waits, or throws after the timeout, before any upgrade work starts, so a target
                // is never upgraded while a deployment to it is queued or executing.
                await BlockUpgradeIfDeploymentIsRunning(machine.Id, cancellationToken);

                await base.PerformTask(machine, correlationId, progress, healthResultCollator, cancellationToken);
            }
            else if (machine is Worker worker)
            {
                // The worker path runs in one unit of work so the lease, the in-use check and the
                // upgrade all share the same scope.
                await UnitOfWorkExecutor.Execute(async (IWorkerLeaserFactory workerLeaserFactory, CancellationToken ct) =>
                {
                    var log = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);
                    // The leaser comes from the worker's first pool; a worker with no pools passes
                    // a null pool id.
                    var leaser = await workerLeaserFactory.GetLeaserForPool(worker.WorkerPoolIds.FirstOrDefault()?.Value.ToWorkerPoolId(), ct);
                    // The await using disposes the releaser when the lambda exits, whether
                    // base.PerformTask finishes or throws. Creating it before the check is why the
                    // lease count below is expected to include one lease of this task's own.
                    await using var __ = await ReleaseExclusiveWorkersILeased.NewWorkerReleaser(worker, leaser, taskContext.TaskId, log, ct);

                    await BlockUpgradeIfWorkerIsInUse(worker.Id, ct);

                    await base.PerformTask(machine, correlationId, progress, healthResultCollator, ct);
                }, cancellationToken);
            }
        }

        /// <summary>
        /// Polls until no deployment to the machine is queued or executing. For example, with 2
        /// running it logs "are 2 deployments", sleeps 30 seconds and recounts. It returns as soon
        /// as the count reaches 0 and throws once the 10-minute deadline passes with any still
        /// running.
        /// </summary>
        async Task BlockUpgradeIfDeploymentIsRunning(string machineId, CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

            var numberOfInProgressDeploymentTasks = await GetRunningDeployments(machineId, cancellationToken);
            if (numberOfInProgressDeploymentTasks == 0)
                return;

            // The deadline is taken from the injected clock, and the loop checks it only before
            // each sleep, so the last wait can run up to 30 seconds past it.
            var taskTimeout = clock.GetUtcTime().Add(UpgradeTaskBlockTimeout);
            while (clock.GetUtcTime() < taskTimeout)
            {
                taskLog.Verbose($"Cannot start this upgrade task yet. There {(numberOfInProgressDeploymentTasks == 1 ? "is" : "are")} {numberOfInProgressDeploymentTasks} deployment{(numberOfInProgressDeploymentTasks == 1 ? "" : "s")} running that cannot be run in conjunction with this task. Please wait...");

                await sleep.ForAsync(SleepBetweenBlockCheck, cancellationToken);

                numberOfInProgressDeploymentTasks = await GetRunningDeployments(machineId, cancellationToken);

                if (numberOfInProgressDeploymentTasks == 0)
                    break;
            }

            // Reached with a positive count only when the loop ran out of time without seeing
            // zero.
            if (numberOfInProgressDeploymentTasks > 0)
                throw new ActivityFailedException($"Failed to start this upgrade task. There {(numberOfInProgressDeploymentTasks == 1 ? "is" : "are")} {numberOfInProgressDeploymentTasks} deployment{(numberOfInProgressDeploymentTasks == 1 ? "" : "s")} running that cannot be run in conjunction with this task.");
        }

        /// <summary>
        /// Makes two queries: the task ids of every deployment whose DeployedToMachineIds contains
        /// the machine, then the count of those server tasks still Queued or Executing.
        /// </summary>
        async Task<int> GetRunningDeployments(string machineId, CancellationToken cancellationToken)
        {
            return await UnitOfWorkExecutor.Execute(async (IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore, IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken ct) =>
            {
                // Deployments carry no tags in this version, so every deployment to the machine counts.
                var deploymentTaskIds = await deploymentDocumentStore.Query()
                                                                     .Where(deployment => deployment.DeployedToMachineIds.Contains(machineId))
                                                                     .Select(deployment => deployment.TaskId)
                                                                     .ToListAsync(ct);

                // Queued tasks count as well as executing ones, so a deployment waiting to start
                // also blocks the upgrade.
                return await serverTaskDocumentStore.Query()
                                                    .Where(st => deploymentTaskIds.Contains(st.Id) &&
                                                                 (st.State == ServerTaskState.Queued || st.State == ServerTaskState.Executing))
                                                    .CountAsync(ct);
            }, cancellationToken);
        }

        /// <summary>
        /// Same polling scheme as the deployment check, but the lease count includes this task's
        /// own lease. The worker is free at a count of 1, and the messages report the count minus
        /// one.
        /// </summary>
        async Task BlockUpgradeIfWorkerIsInUse(string machineId, CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

            //We will always have one of these, the task is creating it for itself.
            var numberOfTaskLeases = await GetNumberOfLeasesOnMachine(machineId, cancellationToken);

            // A count of 1 means the only lease is the one this task took in PerformTask.
            if (numberOfTaskLeases == 1)
                return;

            var taskTimeout = clock.GetUtcTime().Add(UpgradeTaskBlockTimeout);
            while (clock.GetUtcTime() < taskTimeout)
            {
                // With 3 leases this reads "There are 2 tasks running"; with 2 it reads "There is
                // 1 task".
                taskLog.Verbose($"Cannot start this upgrade task yet. There {(numberOfTaskLeases == 2 ? "is" : "are")} {numberOfTaskLeases - 1} task{(numberOfTaskLeases == 2 ? "" : "s")} running that cannot be run in conjunction with this task. Please wait...");

                await sleep.ForAsync(SleepBetweenBlockCheck, cancellationToken);

                numberOfTaskLeases = await GetNumberOfLeasesOnMachine(machineId, cancellationToken);

                if (numberOfTaskLeases == 1)
                    break;
            }

            // After the deadline any lease besides this task's own fails the upgrade for this
            // worker.
            if (numberOfTaskLeases > 1)
                throw new ActivityFailedException($"Failed to start this upgrade task. There {(numberOfTaskLeases == 2 ? "is" : "are")} {numberOfTaskLeases - 1} task{(numberOfTaskLeases == 2 ? "" : "s")} running that cannot be run in conjunction with this task.");
        }

        /// <summary>
        /// Counts every WorkerTaskLease row whose WorkerId is this machine, whichever task owns it.
        /// </summary>
        async Task<int> GetNumberOfLeasesOnMachine(string machineId, CancellationToken cancellationToken)
        {
            return await UnitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<WorkerTaskLease, string> workerTaskLeaseDocumentStore, CancellationToken ct) =>
                    await workerTaskLeaseDocumentStore.Query().Where(x => x.WorkerId == machineId).CountAsync(ct), cancellationToken);
        }

        /// <summary>
        /// A machine qualifies only if CanBeUpgraded is true. A null Health counts as eligible;
        /// only an explicit Unavailable status excludes the machine.
        /// </summary>
        static bool CanPerformUpgrade(Machine m)
        {
            if (!m.CanBeUpgraded)
                return false;
            return m.Health == null || m.Health.Status != MachineStatus.Unavailable;
        }

        /// <summary>
        /// Upgrade step chosen by endpoint type: Kubernetes agents use the Helm-based manager, and
        /// all other endpoints go through the standard Tentacle upgrade.
        /// </summary>
        protected override async Task CustomMachineAction(Machine machine, CancellationToken cancellationToken)
        {
            if (machine.Endpoint is KubernetesTentacleEndpoint endpoint)
                await UpdateKubernetesTentacle(machine, endpoint, cancellationToken);
            else
                await UpdateStandardTentacle(machine, cancellationToken);
        }

        async Task UpdateKubernetesTentacle(Machine machine, KubernetesTentacleEndpoint endpoint, CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

            // Loads the machine's policy by id; FirstOrDefaultAsync yields null if no policy
            // matches.
            var machinePolicy = await UnitOfWorkExecutor.Execute(async (IDocumentStore<MachinePolicy, string> machinePolicyDocumentStore, CancellationToken ct) =>
            {
                return await machinePolicyDocumentStore
                             .Query()
                             .FirstOrDefaultAsync(mp => mp.Id == machine.MachinePolicyId, ct);
            }, cancellationToken);

            // The property pattern fails on a null policy, so a machine without a matching policy
            // is still upgraded; only NeverUpdate skips it.
            if (machinePolicy is { MachineUpdatePolicy.KubernetesAgentUpdateBehavior: KubernetesAgentUpdateBehavior.NeverUpdate })
            {
                taskLog.Verbose("Skipping Upgrade of Kubernetes Tentacle due to Machine Policy");
                return;
            }

            taskLog.Verbose("Upgrading Kubernetes Tentacle");
            var details = endpoint.KubernetesAgentDetails;
            // The policy is checked before the agent details, so a NeverUpdate machine with no
            // details returns quietly instead of throwing.
            if (details == null)
                throw new InvalidOperationException("Unable to upgrade machine because it does not have the appropriate agent information");

            // Hands the current agent version, Helm release name and namespace to the manager,
            // which moves the agent to the latest approved major version.
            await kubernetesAgentUpgradeManager.UpgradeAgentToLatestApprovedMajorVersion(machine,
                                                                                         details.AgentVersion,
                                                                                         details.HelmReleaseName,
                                                                                         details.KubernetesNamespace,
                                                                                         cancellationToken);
        }

        /// <summary>
        /// Builds the variables for the standard upgrade, optionally adding credentials from the
        /// machine's update account, and hands them to a TentacleUpgradeMediator built from this
        /// controller's services.
        /// </summary>
        async Task UpdateStandardTentacle(Machine machine, CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);
            taskLog.Verbose("Updating Tentacle");
            var variables = new VariableCollection();
            var account = await machineService.GetTentacleUpdateAccount(machine, cancellationToken);
            // Credentials are added only when the update account exists and holds
            // username/password details; any other account type runs the upgrade without them.
            if (account?.Details is UsernamePasswordAccountDetails upda)
            {
                taskLog.Info("Using the account " + account.Name + " to perform the Tentacle upgrade");
                variables.Add(SpecialVariables.Action.PowerShell.UserName, upda.Username);
                // A missing password is stored as a null value rather than skipping the variable.
                variables.Add(SpecialVariables.Action.PowerShell.Password, upda.Password?.Value);
            }

            var targetManifest = new TargetManifest(variables, null);
            // The execution handlers and the parameters factory are created per machine, because
            // each takes the machine in its constructor.
            var upgradeExecutionHandlers = new TentacleUpgradeExecutionHandlers(machine, adHocActionDispatcher, machineService, tentacleUpgradePackageStore, endpointService);
            var upgradeParametersFactory = new TentacleUpgradeParametersFactory(clock, machine, taskLog);
            var mediator = new TentacleUpgradeMediator(tentacleUpgradePackageStore, upgradeExecutionHandlers, upgradeParametersFactory);

            await mediator.PerformUpgrade(targetManifest, taskLog, machine, cancellationToken);
        }
    }
}
