/*
 * Turns a group of auto-deploy queue items into deployment work. It either creates a new
 * deployment of a release to the group's eligible targets, or re-queues an existing deployment's
 * server task with a refreshed target list. Both paths load the group's project triggers, map them
 * per target, filter the targets, check the schedule and the current license, and delete the
 * processed queue items inside one unit of work. The re-queue path also rewrites the deployment's
 * manifest variable snapshot, adds a freeze override when an active freeze applies, and records
 * queued and auto-deploy events. After each unit of work returns, the "ServerTaskQueue"
 * coordinator is pulsed.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Features.DeploymentFreezes;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.AutoDeployQueueItem;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.MessageContracts.Events;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;
using Octopus.Time;
using Octopus.Variables;
using Octopus.Variables.Special;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    /// <summary>
    /// Holds no per-call state besides the injected services and the fixed removal set, so one
    /// instance can serve many groups in turn.
    /// </summary>
    public class AutoDeploymentCreator : IAutoDeploymentCreator
    {
        readonly IRawEventStore eventStore;
        readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        readonly ILifecycleService lifecycleService;
        readonly IDeploymentSummaryService deploymentSummaryService;
        readonly ICachedLicenseChecker cachedLicenseChecker;
        readonly IDeploymentFactory deploymentFactory;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IClock clock;
        readonly IMachineVariableCollector machineVariableCollector;
        /// <summary>
        /// Checks a loaded target against the roles the requeued deployment applies to; only the
        /// re-queue path uses it.
        /// </summary>
        readonly MachineRolesApplicableToDeploymentMachineFilter machineRolesApplicableToDeploymentMachineFilter;
        /// <summary>
        /// Checks a target id against the release and that target's triggers; the re-queue path
        /// uses this injected instance.
        /// </summary>
        readonly MachineEligibleForReleaseMachineFilter machineEligibleForReleaseMachineFilter;
        readonly IScheduleValidator scheduleValidator;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        /// <summary>
        ///  Variables that are needed to execute the deployment, but don't need to be saved in the manifest..
        ///  </summary>
        readonly HashSet<string> variablesToRemove = new()
        {
            SpecialVariables.Deployment.SpecificMachines,
            SpecialVariables.Deployment.AutomaticallyExcludedMachines,
            SpecialVariables.Deployment.ExcludedMachines,
            SpecialVariables.Deployment.DeployToDisabledMachines,
            SpecialVariables.Deployment.Error,
            SpecialVariables.Deployment.ErrorDetail,
            SpecialVariables.Deployment.Trigger.Id,
            SpecialVariables.Deployment.Trigger.Name
        };

        /// <summary>
        /// Stores the collaborators only; the license checker is tested for null before every use,
        /// so it may be left unset.
        /// </summary>
        public AutoDeploymentCreator(IRawEventStore eventStore,
                                     ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
                                     ILifecycleService lifecycleService,
                                     IDeploymentSummaryService deploymentSummaryService,
                                     ICachedLicenseChecker cachedLicenseChecker,
                                     IDeploymentFactory deploymentFactory,
                                     IBlockingThreadCoordinator blockingThreadCoordinator,
                                     IClock clock,
                                     IMachineVariableCollector machineVariableCollector,
                                     MachineRolesApplicableToDeploymentMachineFilter machineRolesApplicableToDeploymentMachineFilter,
                                     MachineEligibleForReleaseMachineFilter machineEligibleForReleaseMachineFilter,
                                     IScheduleValidator scheduleValidator,
                                     IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.eventStore = eventStore;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.deploymentFactory = deploymentFactory;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.clock = clock;
            this.machineVariableCollector = machineVariableCollector;
            this.machineRolesApplicableToDeploymentMachineFilter = machineRolesApplicableToDeploymentMachineFilter;
            this.machineEligibleForReleaseMachineFilter = machineEligibleForReleaseMachineFilter;
            this.scheduleValidator = scheduleValidator;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Builds a brand new deployment for the group's environment and optional tenant, targeting
        /// only the queue items' targets that pass the release eligibility filter, and commits it
        /// through the deployment factory.
        /// </summary>
        public async Task CreateNewDeploymentFromReleaseOverrideAndCommit(IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup, ReleaseId releaseId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Verbose($"Creating a new deployment for {deployGroup.Key}.");
            // A null environment id or a null or empty release id stops the call before any unit
            // of work is opened.
            if (deployGroup.Key.EnvironmentId == null || string.IsNullOrEmpty(releaseId?.Value))
            {
                throw new Exception("Missing necessary parameters for an AutoDeployRelease.");
            }

            // This local shadows the injected field of the same name, so the lambda below uses an
            // instance built here over the unit-of-work executor.
            var machineEligibleForReleaseMachineFilter = new MachineEligibleForReleaseMachineFilter(unitOfWorkExecutor);

            var deployment = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, Deployment>(async (queryExecutor, ct) =>
                                                              {
                                                                  // Trigger ids from every queue item are flattened;
                                                                  // the same id can appear more than once when several
                                                                  // items share a trigger.
                                                                  var triggerIds = deployGroup.SelectMany(dg => dg.TriggerIds);
                                                                  var triggers = await queryExecutor.LoadManyAsync<ProjectTrigger, string>(triggerIds, ct);
                                                                  // Every key of this map comes from a queue item in
                                                                  // the same group, so the indexer lookup in the
                                                                  // eligibility filter below always finds its target.
                                                                  var machineIdToProjectTriggersMap = CreateMachineIdToProjectTriggersMap(deployGroup, triggers);
                                                                  // Keeps the target id of each queue item whose
                                                                  // eligibility check passes. A target repeated across
                                                                  // items can therefore appear more than once in this
                                                                  // list.
                                                                  var machineIds = await deployGroup.ToAsyncEnumerable()
                                                                                                   .Where(async (dg, _) => await machineEligibleForReleaseMachineFilter.MeetsCriteria(dg.TargetId, dg.Key, releaseId, machineIdToProjectTriggersMap[dg.TargetId], taskLog, ct))
                                                                                                   .Select(g => g.TargetId)
                                                                                                   .ToListAsync(ct);

                                                                  // Passing null queue time and null expiry asks the
                                                                  // validator for an unscheduled deployment. The
                                                                  // returned QueueTime and IsScheduled are fed to the
                                                                  // factory below.
                                                                  var schedule = scheduleValidator.ValidateSchedule(null, null, new DeploymentScheduleErrors());
                                                                  if (!schedule.IsValid)
                                                                  {
                                                                      throw new DomainException(schedule.ErrorMessage);
                                                                  }

                                                                  // The license check runs inside the unit of work, so
                                                                  // a non-compliant license throws before any id is
                                                                  // allocated or any queue item is deleted.
                                                                  if (!(cachedLicenseChecker is null))
                                                                  {
                                                                      var licenseResult = cachedLicenseChecker.CheckCurrentLicense();
                                                                      if (!licenseResult.IsCompliant)
                                                                      {
                                                                          throw new Exception(licenseResult.GetComplianceSummaryMessage(true));
                                                                      }
                                                                  }

                                                                  // These loads use the outer cancellationToken rather
                                                                  // than the unit-of-work token ct, so they respond to
                                                                  // cancellation of the caller's token.
                                                                  var release = await queryExecutor.LoadRequiredAsync<Release, ReleaseId>(releaseId, cancellationToken);
                                                                  var project = await queryExecutor.LoadRequiredAsync<Project>(release.ProjectId.Value, cancellationToken);
                                                                  var environment = await queryExecutor.LoadRequiredAsync<DeploymentEnvironmentBase>(deployGroup.Key.EnvironmentId.Value, cancellationToken);
                                                                  // Tenant stays null for untenanted groups; the
                                                                  // Deployment constructor receives that null
                                                                  // directly.
                                                                  Tenant tenant = null;
                                                                  if (deployGroup.Key.TenantId != null)
                                                                  {
                                                                      tenant = await queryExecutor.LoadRequiredAsync<Tenant>(deployGroup.Key.TenantId.Value, cancellationToken);
                                                                  }

                                                                  var deploymentId = await queryExecutor.AllocateIdAsync<Deployment, DeploymentId>(ct);
                                                                  // Guided failure is switched off for automatic
                                                                  // deployments.
                                                                  var deployment = new Deployment(deploymentId, project, release, environment, tenant)
                                                                  {
                                                                      UseGuidedFailure = false
                                                                  };

                                                                  // Only the filtered machine ids are set as the
                                                                  // deployment's target selection; the two nulls leave
                                                                  // the other selection arguments empty.
                                                                  deployment.ChangeTargetSelection(new ReferenceCollection(machineIds), null, null);

                                                                  // Only the first trigger id of the first queue item
                                                                  // supplies the trigger variables, even when the
                                                                  // group carries several triggers. A missing trigger
                                                                  // yields null, which the ternary below turns into an
                                                                  // empty variable array.
                                                                  var trigger = await queryExecutor.LoadAsync<ProjectTrigger>(deployGroup.First().TriggerIds.First(), ct);

                                                                  // The factory receives the validated queue time and
                                                                  // the scheduled flag together with the lifecycle and
                                                                  // summary services, and performs the deployment
                                                                  // creation inside the open unit of work.
                                                                  await deploymentFactory.CreateDeployment(
                                                                      queryExecutor,
                                                                      deployment,
                                                                      User.SystemUser,
                                                                      schedule.QueueTime,
                                                                      null,
                                                                      lifecycleProgressionEvaluator,
                                                                      lifecycleService,
                                                                      deploymentSummaryService,
                                                                      trigger is null ? Array.Empty<VariableDeclaration>() : GetTriggerVariables(trigger),
                                                                      new DefaultPromptedVariableValueProvider(),
                                                                      schedule.IsScheduled,
                                                                      null,
                                                                      cancellationToken: cancellationToken);

                                                                  // Queue item deletion happens in the same unit of
                                                                  // work as the deployment creation, so the items are
                                                                  // removed only through the executor that also stored
                                                                  // the new deployment.
                                                                  CleanupQueueItems(queryExecutor, deployGroup);

                                                                  return deployment;
                                                              }, cancellationToken);

            // Pulsed after the unit of work has returned, so a thread waiting on the task queue is
            // woken once the new deployment's work has been committed.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");

            // A separate read-only unit of work only builds the log message. It lists enabled
            // targets from all of the group's queue items, not only those that passed the
            // eligibility filter.
            await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>>(async (deploymentTargetDocumentStore, ct) =>
                                             {
                                                 var machineNames = (await deploymentTargetDocumentStore
                                                                         .AsReadOnly()
                                                                         .Query()
                                                                         .FilterByEnabled()
                                                                         .FilterByIds(deployGroup.Select(g => g.TargetId).ToReferenceCollection())
                                                                         .ToListAsync(ct))
                                                                     .Select(t => t.Name)
                                                                     .ToCsv();

                                                 taskLog.Info($"Auto-deploy has created a new deployment '{deployment.Name}' to the following machines: {machineNames}");
                                             }, cancellationToken);
        }

        /// <summary>
        /// Re-queues an already existing deployment. It narrows the group's targets, rewrites the
        /// deployment's variable snapshot and task, and raises a succeeded or blocked auto-deploy
        /// event.
        /// </summary>
        public async Task RequeueExistingDeployment(IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup, DeploymentId deploymentId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Verbose($"Re-queuing existing deployment {deploymentId}.");

            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor,
                IMediator,
                IDocumentStore<DeploymentTarget, string>,
                IDocumentStore<VariableSet, VariableSetIdentifier>,
                IDocumentStore<DeploymentFreeze, DeploymentFreezeId>,
                IDocumentStore<DeploymentFreezeOverride, DeploymentFreezeOverrideId>>(async (queryExecutor, mediator, deploymentTargetDocumentStore, variableSetDocumentStore, deploymentFreezeDocumentStore, deploymentFreezeOverrideDocumentStore, ct) =>
                                             {
                                                 var deploymentToRequeue = await queryExecutor.LoadRequiredAsync<Deployment, DeploymentId>(deploymentId, ct);

                                                 // A group whose items carry no target ids fails
                                                 // immediately with the no-machines exception, before
                                                 // any trigger is loaded.
                                                 if (deployGroup.Select(g => g.TargetId).None())
                                                 {
                                                     throw new AutoDeployFoundNoMachinesException(deploymentToRequeue);
                                                 }

                                                 var triggerIds = deployGroup.SelectMany(dg => dg.TriggerIds);
                                                 var triggers = await queryExecutor.LoadManyAsync<ProjectTrigger, string>(triggerIds, ct);
                                                 var machineIdToProjectTriggersMap = CreateMachineIdToProjectTriggersMap(deployGroup, triggers);

                                                 // Loads only enabled targets whose ids appear in the
                                                 // group, then hands them to filterMachines.
                                                 async Task<IReadOnlyList<DeploymentTarget>> getMachines(CancellationToken ct1)
                                                 {
                                                     var unfilteredMachines = await deploymentTargetDocumentStore.AsReadOnly().Query()
                                                                                                  .FilterByEnabled()
                                                                                                  .FilterByIds(deployGroup.Select(dg => dg.TargetId).ToReferenceCollection())
                                                                                                  .ToListAsync(ct1);

                                                     return await filterMachines(unfilteredMachines, ct1);
                                                 }

                                                 // An empty list is returned as is, skipping both
                                                 // async filters.
                                                 async Task<IReadOnlyList<DeploymentTarget>> filterMachines(IReadOnlyList<DeploymentTarget> machines, CancellationToken ct1)
                                                 {
                                                     if (machines.None()) return machines;

                                                     // Each target must pass the role filter for this
                                                     // deployment and then the release eligibility filter
                                                     // with its own trigger list from the map. The map
                                                     // lookup succeeds because the ids came from the same
                                                     // group.
                                                     return await machines.ToAsyncEnumerable()
                                                                          .Where(async (m, ct2) => await machineRolesApplicableToDeploymentMachineFilter.MeetsCriteria(m, deployGroup.Key, deploymentToRequeue, taskLog, ct2))
                                                                          .Where(async (m, ct3) => await machineEligibleForReleaseMachineFilter.MeetsCriteria(m.Id, deployGroup.Key, deploymentToRequeue.ReleaseId, machineIdToProjectTriggersMap[m.Id], taskLog, ct3))
                                                                          .ToListAsync(ct1);
                                                 }

                                                 var machines = await getMachines(ct);
                                                 // Targets can all be removed as disabled, missing or
                                                 // filtered out, so this second check catches the
                                                 // case the first one cannot.
                                                 if (machines.None())
                                                 {
                                                     throw new AutoDeployFoundNoMachinesException(deploymentToRequeue);
                                                 }

                                                 // First throws if no trigger was loaded for the
                                                 // group's trigger ids; otherwise only the first
                                                 // loaded trigger's variables are used.
                                                 var trigger = triggers.First();
                                                 deploymentToRequeue = await UpdateDeploymentVariables(queryExecutor, variableSetDocumentStore, deploymentToRequeue, machines, GetTriggerVariables(trigger), taskLog, ct);

                                                 // Queue items are deleted before the freeze and
                                                 // requeue steps run, and within the same unit of
                                                 // work as those steps.
                                                 CleanupQueueItems(queryExecutor, deployGroup);

                                                 // Any failure in the three steps below raises a
                                                 // blocked event carrying the exception message and
                                                 // is then rethrown to the caller, so success and
                                                 // blocked events are mutually exclusive.
                                                 try
                                                 {
                                                     await AddDeploymentFreezeOverride(deploymentFreezeDocumentStore, deploymentFreezeOverrideDocumentStore, deploymentToRequeue, ct);
                                                     await RequeueDeploymentTaskAndCommit(queryExecutor, deploymentToRequeue, machines, taskLog, ct);
                                                     await mediator.RaiseAutoDeployEvent(AutoDeployEventType.AutoDeployTriggerSucceeded, deploymentToRequeue.ReleaseId, deploymentToRequeue.SpaceId, machines, ct);
                                                 }
                                                 catch (Exception e)
                                                 {
                                                     await mediator.RaiseAutoDeployEvent(AutoDeployEventType.AutoDeployTriggerBlocked, deploymentToRequeue.ReleaseId, deploymentToRequeue.SpaceId, machines, ct, e.Message);
                                                     throw;
                                                 }
                                             }, cancellationToken);

            // Wakes the task queue only after the unit of work completes without throwing.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }

        /// <summary>
        /// Adds a single override per deployment when at least one deployment freeze is active now
        /// for its project and environment, or, for tenanted deployments, also for its tenant.
        /// </summary>
        public async Task AddDeploymentFreezeOverride(IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore, IDocumentStore<DeploymentFreezeOverride, DeploymentFreezeOverrideId> deploymentFreezeOverrideDocumentStore, Deployment deploymentToRequeue, CancellationToken ct)
        {
            //we check against the calender so that we don't mess with overrides that are history
            var deploymentFreezes = deploymentFreezeDocumentStore.Query().GetActive(clock.GetUtcTime(), deploymentToRequeue.ProjectId, deploymentToRequeue.EnvironmentId);

            // Untenanted deployments only consider freezes matched by project and environment;
            // tenanted ones add the tenant-scoped matches to that list.
            if (deploymentToRequeue.TenantId is not null)
            {
                var tenantedDeploymentFreezes = deploymentFreezeDocumentStore.Query().GetActive(clock.GetUtcTime(), deploymentToRequeue.TenantId, deploymentToRequeue.ProjectId, deploymentToRequeue.EnvironmentId);
                deploymentFreezes = deploymentFreezes.Concat(tenantedDeploymentFreezes).ToList();
            }

            // The existing-override query stops a repeated requeue of the same deployment from
            // adding a second override; with no active freeze nothing is written.
            if (deploymentFreezes.Any() && !deploymentFreezeOverrideDocumentStore.Query().Any(o => o.DeploymentId == deploymentToRequeue.Id))
            {
                // The override is allocated a fresh id and attributed to the system user.
                var deploymentFreezeOverride = new AutoScaleDeploymentFreezeOverride(await deploymentFreezeOverrideDocumentStore.AllocateId(ct),
                                                                                     deploymentToRequeue,
                                                                                     User.SystemUser,
                                                                                     "Deployment freeze overriden to allow automatic deployments."
                                                                                    );
                await deploymentFreezeOverrideDocumentStore.Add(deploymentFreezeOverride, ct);
            }
        }

        /// <summary>
        /// Collects, for each target id, the loaded triggers that any of its queue items
        /// references. For example, items (T1,[a]), (T1,[b]) and (T2,[a]) give T1 → [a, b] and T2 →
        /// [a].
        /// </summary>
        Dictionary<string, List<ProjectTrigger>> CreateMachineIdToProjectTriggersMap(IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup, IEnumerable<ProjectTrigger> triggers)
        {
            var output = new Dictionary<string, List<ProjectTrigger>>();
            foreach (var queueItem in deployGroup)
            {
                // A trigger id that did not load is simply absent from the result; an item whose
                // triggers all failed to load maps to an empty list.
                var triggersForMachine = triggers.Where(t => queueItem.TriggerIds.Contains(t.Id));
                // A target seen again gets the new matches appended. A trigger referenced by two
                // items for the same target is therefore listed twice.
                if (output.ContainsKey(queueItem.TargetId))
                {
                    output[queueItem.TargetId].AddRange(triggersForMachine);
                }
                else
                {
                    output.Add(queueItem.TargetId, triggersForMachine.ToList());
                }
            }

            return output;
        }

        /// <summary>
        /// Marks every queue item in the group for deletion through the given executor. The
        /// caller's unit of work decides when that deletion is persisted.
        /// </summary>
        static void CleanupQueueItems(IOctopusQueryExecutor queryExecutor, IGrouping<AutoDeployKey, AutoDeployQueueItem> deployGroup)
        {
            foreach (var queueItem in deployGroup)
            {
                queryExecutor.Delete(queueItem);
            }
        }

        /// <summary>
        /// Re-validates the deployment's own queue time and expiry, checks the license, then
        /// requeues its server task, logs the target names and stores a queued event.
        /// </summary>
        async Task RequeueDeploymentTaskAndCommit(IOctopusQueryExecutor queryExecutor, Deployment deployment, IReadOnlyList<DeploymentTarget> machines, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // The deployment is converted to its resource form to read its stored queue time and
            // expiry; an invalid schedule throws before the task is touched.
            var scheduleValidationResult = scheduleValidator.ValidateSchedule(deployment.ToDeploymentResource().QueueTime, deployment.ToDeploymentResource().QueueTimeExpiry, new DeploymentScheduleErrors());
            if (!scheduleValidationResult.IsValid)
            {
                throw new DomainException(scheduleValidationResult.ErrorMessage);
            }

            if (!(cachedLicenseChecker is null))
            {
                var licenseResult = cachedLicenseChecker.CheckCurrentLicense();
                if (!licenseResult.IsCompliant)
                {
                    throw new Exception(licenseResult.GetComplianceSummaryMessage(true));
                }
            }

            // The expiry is recalculated from the validated queue time with no explicit expiry,
            // using the clock.
            var queueTimeExpiry = ExecutionFactory<Deployment, DeploymentId, Release, DeploymentFactory.CreateDeploymentInfo>.GetQueueTimeExpiry(scheduleValidationResult.QueueTime, null, clock);

            // Filled in by UpdateDeploymentTaskDescription, so the log line below must run after
            // that call or it prints an empty list.
            var machineNames = string.Empty;

            await UpdateDeploymentTaskDescription();

            var project = await queryExecutor.LoadRequiredAsync<Project>(deployment.ProjectId.Value, cancellationToken);
            var release = await queryExecutor.LoadRequiredAsync<Release, ReleaseId>(deployment.ReleaseId, cancellationToken);
            taskLog.Info($"Auto-deploy has re-queued deployment '{deployment.Name}' of {project.Name} {release.Version} to the following machines: {machineNames}");

            await CreateDeploymentQueuedEventForRequeuedTask(deployment, project, release, scheduleValidationResult.QueueTime, queryExecutor, cancellationToken);

            // Loads the server task with a lock, then requeues it at the validated time. It also
            // stamps it with the target names and clears its server node id before saving.
            async Task UpdateDeploymentTaskDescription()
            {
                var deploymentTask = await queryExecutor.LoadServerTaskWithLockAsync(deployment.TaskId, cancellationToken);

                // Names are joined with ", ", e.g. targets web01 and web02 give "(auto-deploy to
                // web01, web02)".
                machineNames = string.Join(", ", machines.Select(x => x.Name));
                var deploymentTaskDescription = $"(auto-deploy to {machineNames})";

                deploymentTask.AdditionalDescription = deploymentTaskDescription;
                deploymentTask.Requeue(scheduleValidationResult.QueueTime);
                deploymentTask.QueueTimeExpiry = queueTimeExpiry;
                deploymentTask.ServerNodeId = null;

                queryExecutor.Update(deploymentTask);
            }
        }

        /// <summary>
        /// Rewrites the stored manifest variable set so the requeued run targets the new machines
        /// and carries the trigger's variables. The deployment object itself is returned unchanged.
        /// </summary>
        async Task<Deployment> UpdateDeploymentVariables(IOctopusQueryExecutor queryExecutor, IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore, Deployment deployment, IReadOnlyList<DeploymentTarget> machines, VariableDeclaration[] triggerVariables, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var manifestVariableSet = await variableSetDocumentStore.GetOrNullAsync(new VariableSetDatabaseId(deployment.ManifestVariableSetId), cancellationToken);
            // A deployment whose snapshot no longer exists cannot be re-run, so this throws rather
            // than rebuilding variables.
            if (manifestVariableSet is null)
            {
                throw new Exception("The deployment " + deployment.Name + " cannot continue because the variable snapshot associated with it has been deleted. This can happen if the deployment was imported from a different Calvador.");
            }

            var manifestVariables = manifestVariableSet.Variables.ToVariableCollection();

            // Stale targeting, error and trigger values from the earlier run are removed first.
            // The two targeting variables are then added back below with this run's values.
            RemoveVariablesFromManifest(manifestVariables);

            // SpecificMachines lists the ids of the filtered targets, and DeployToDisabledMachines
            // is set to the string "True".
            manifestVariables.Add(SpecialVariables.Deployment.SpecificMachines, machines.Select(x => x.Id).ToArray());
            manifestVariables.Add(SpecialVariables.Deployment.DeployToDisabledMachines, true.ToString());

            var machineVariables = machineVariableCollector.CollectMachines(machines);
            var machineByRoleVariables = machineVariableCollector.CollectMachineByRoleVariables(machines);
            var machineScopedVariableDeclarations = await machineVariableCollector.CollectMachineScopedVariables(machines, deployment.EnvironmentId, cancellationToken);
            // Machine variables, role-based variables and machine-scoped declarations for the
            // deployment's environment are merged in that order.
            manifestVariables.AddOrReplace(machineVariables);
            manifestVariables.AddOrReplaceRange(machineByRoleVariables.ToList());
            manifestVariables.AddOrReplaceRange(machineScopedVariableDeclarations.ToList());

            // Trigger variables are merged last, after all machine-derived variables.
            manifestVariables.AddOrReplaceRange(triggerVariables);

            // The whole variable list of the set is replaced and the set is marked for update in
            // the current unit of work.
            manifestVariableSet.ReplaceAllVariables(manifestVariables);
            queryExecutor.Update(manifestVariableSet);

            return deployment;
        }

        private void RemoveVariablesFromManifest(VariableCollection manifestVariables)
        {
            // Removes every variable whose name is in the fixed removal set, regardless of scope.
            manifestVariables.RemoveWhere(v => variablesToRemove.Contains(v.Name));
        }

        /// <summary>
        /// Builds and stores a deployment-queued event for the requeued task using the validated
        /// queue time, through the same query executor.
        /// </summary>
        async Task CreateDeploymentQueuedEventForRequeuedTask(Deployment deployment, Project project, Release release, DateTimeOffset queueTime, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            // Loads the environment as a StaticDeploymentEnvironment, unlike the create path,
            // which loads DeploymentEnvironmentBase.
            var environment = await queryExecutor.LoadRequiredAsync<StaticDeploymentEnvironment>(deployment.EnvironmentId.Value, cancellationToken);
            Tenant? tenant = null;
            if (deployment.TenantId != null)
            {
                tenant = await queryExecutor.LoadRequiredAsync<Tenant>(deployment.TenantId.Value, cancellationToken);
            }

            var deploymentQueuedEvent = DeploymentEventBuilder.BuildDeploymentQueuedEvent(deployment.SpaceId, deployment, project, tenant, release, environment, true, false, queueTime);

            await eventStore.StoreAsync<Deployment, DeploymentId>(queryExecutor, deploymentQueuedEvent, cancellationToken);
        }

        /// <summary>
        /// Converts each trigger variable key and value into a declaration. Every declaration gets
        /// the same scope, built from ScopeField.Environment and the string "True", and the same
        /// false flag.
        /// </summary>
        static VariableDeclaration[] GetTriggerVariables(ProjectTrigger trigger)
        {
            return trigger.GetVariables()
                          .Select(v => new VariableDeclaration(v.Key, v.Value, false, new ScopeSpecification(ScopeField.Environment, new ScopeValue(bool.TrueString)), null))
                          .ToArray();
        }
    }
}
