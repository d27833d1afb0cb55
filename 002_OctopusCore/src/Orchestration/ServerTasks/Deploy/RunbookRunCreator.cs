/*
 * Creates runbook runs for one runbook across the requested environments and optional tenants and
 * machines. Create loads the runbook and project, requires a published snapshot unless a snapshot
 * name or id is given, validates the queue schedule, resolves the acting user, and asks the
 * resource factory for the run resources. Each resource then becomes a run in its own unit of
 * work. Inside that unit of work a RunbookRun model is built and passed to the run factory, which
 * creates a child run when a parent task id is given. Once the unit of work has run, a
 * RunbookRunCreatedEvent is published. A single telemetry event covers all runs created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.Runbooks.Telemetry;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration.ServerTasks.Rules.WhenADeploymentIsCreated;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DebugMode;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Variables;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy
{
    public class RunbookRunCreator : IRunbookRunCreator
    {
        readonly IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IDocumentStore<User, UserId> userStore;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
        readonly IRunbookRunResourceFactory runbookRunResourceFactory;
        readonly IRunbookRunFactory runbookRunFactory;
        readonly IOctopusPrincipalInternal principal;
        readonly IMediator mediator;
        readonly IScheduleValidator scheduleValidator;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IIdAllocator idAllocator;
        readonly IRunbookTelemetryService runbooksTelemetryService;

        public RunbookRunCreator(IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IDocumentStore<User, UserId> userStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
            IRunbookRunResourceFactory runbookRunResourceFactory,
            IRunbookRunFactory runbookRunFactory,
            IOctopusPrincipalInternal principal,
            IMediator mediator,
            IScheduleValidator scheduleValidator,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IIdAllocator idAllocator,
            IRunbookTelemetryService runbooksTelemetryService)
        {
            this.runbookStore = runbookStore;
            this.userStore = userStore;
            this.projectStore = projectStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.environmentStore = environmentStore;
            this.runbookRunResourceFactory = runbookRunResourceFactory;
            this.runbookRunFactory = runbookRunFactory;
            this.principal = principal;
            this.mediator = mediator;
            this.scheduleValidator = scheduleValidator;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.idAllocator = idAllocator;
            this.runbooksTelemetryService = runbooksTelemetryService;
        }

        /// <summary>
        /// Returns runs in the order the resource factory returned their resources. Null optional
        /// arrays become empty arrays, and a null skip list becomes an empty ReferenceCollection. A
        /// RunbookRunCreationFailedException is rethrown as a DomainException with the same
        /// message. Runs created before that failure have already gone through their own units of
        /// work and are not undone here, and no telemetry is sent.
        /// </summary>
        public async Task<IReadOnlyList<RunbookRun>> Create(RunbookIdentifier runbookId,
            DeploymentEnvironmentId[] environmentIds,
            CancellationToken cancellationToken,
            bool forcePackageDownload = false,
            bool useDefaultSnapshot = false,
            bool? useGuidedFailure = null,
            DebugModeValue? debugMode = null,
            PriorityModeValue? priorityMode = null,
            bool failTargetDiscovery = false,
            string? runbookSnapshotNameOrId = null,
            string? comments = null,
            TenantId[]? tenantIds = null,
            DateTimeOffset? queueTime = null,
            DateTimeOffset? queueTimeExpiry = null,
            string[]? tenantTagNames = null,
            string[]? specificMachineIds = null,
            string[]? excludedMachineIds = null,
            string[]? skipActions = null,
            Dictionary<string, string>? formValues = null,
            ServerTaskId? parentServerTaskId = null,
            ChangeRequestSettings[]? changeRequestSettings = null)
        {
            var runbook = await runbookStore.GetAsync(runbookId, cancellationToken);
            var project = await projectStore.GetAsync(runbook.ProjectId.Value, cancellationToken);

            // Both branches require a published snapshot. The check is skipped only when
            // useDefaultSnapshot is false and runbookSnapshotNameOrId is non-null, so asking for
            // the default snapshot while also naming one still needs a published snapshot.
            if (useDefaultSnapshot)
            {
                if (runbook.PublishedRunbookSnapshotId == null)
                    throw new DomainException("Runbook has no published snapshot.");
            }
            else if (runbookSnapshotNameOrId == null)
            {
                if (runbook.PublishedRunbookSnapshotId == null)
                    throw new DomainException("Runbook has no published snapshot.");
            }

            // The validated schedule supplies the QueueTime and IsScheduled values used for every
            // run. Each resource also carries the raw queueTime and queueTimeExpiry.
            var schedule = scheduleValidator.ValidateSchedule(queueTime, queueTimeExpiry, new RunbookScheduleErrorMessages());
            if (!schedule.IsValid)
            {
                throw new DomainException(schedule.ErrorMessage!);
            }

            var runs = new List<RunbookRun>();

            // The system user comes from the static User.SystemUser instead of the store. Any
            // other principal is loaded by its id, converted to a UserId.
            var user = principal.Id.Equals(User.SystemUser.Id.Value)
                ? User.SystemUser
                : await userStore.GetAsync(principal.Id.ToUserId(), cancellationToken);

            try
            {
                // Form values are copied into a new dictionary, so the resource factory never
                // receives the caller's dictionary instance.
                var extraFormValues = new Dictionary<string, string>();
                if (formValues != null)
                    extraFormValues.AddRange(formValues);

                // ToArray gives the factory its own copies of the caller's arrays. The runbook
                // loaded above is passed in, so the factory does not have to load it again.
                var runbookRunResources = await runbookRunResourceFactory.CreateRunsFor(runbookId,
                    environmentIds.ToArray(),
                    tenantIds?.ToArray() ?? Array.Empty<TenantId>(),
                    tenantTagNames?.ToArray() ?? Array.Empty<string>(),
                    specificMachineIds?.ToArray() ?? Array.Empty<string>(),
                    excludedMachineIds?.ToArray() ?? Array.Empty<string>(),
                    extraFormValues,
                    skipActions?.ToReferenceCollection() ?? new ReferenceCollection(),
                    queueTime,
                    queueTimeExpiry,
                    forcePackageDownload,
                    useGuidedFailure,
                    debugMode.GetDebugMode(),
                    priorityMode.GetPriorityMode(),
                    failTargetDiscovery,
                    runbookSnapshotNameOrId,
                    runbook,
                    changeRequestSettings,
                    cancellationToken);

                foreach (var resource in runbookRunResources)
                {
                    // Comments are set on each resource before the model is built, because
                    // CreateRunbookRunModel copies resource.Comments onto the run.
                    resource.Comments = comments;

                    // Runs are created one at a time and awaited in sequence. Prompted variable
                    // values come from each resource's own FormValues, keyed by each variable's
                    // Id.
                    runs.Add(await CreateRunbookRun(resource,
                        runbookId,
                        schedule.QueueTime,
                        schedule.IsScheduled,
                        user,
                        new OverridenValuesPromptedVariableValueProvider(resource.FormValues, v => v.Id),
                        parentServerTaskId,
                        cancellationToken));
                }
            }
            catch (RunbookRunCreationFailedException e)
            {
                throw new DomainException(e.Message);
            }

            // Reached only when every resource produced a run. The project and runbook loaded at
            // the start are sent with all runs.
            await runbooksTelemetryService.SendRunbookRunEvent(project, runbook, runs.ToArray(), cancellationToken);
            return runs;
        }

        /// <summary>
        /// Defines the transactional body and the wrapper that runs it as local functions, then
        /// returns the wrapper's task. Both capture this method's arguments.
        /// </summary>
        Task<RunbookRun> CreateRunbookRun(RunbookRunResource resource,
            RunbookIdentifier runbookId,
            DateTimeOffset runQueueTime,
            bool isScheduledRunbookRun,
            User user,
            IPromptedVariableValueProvider promptedVariableValueProvider,
            ServerTaskId? parentServerTaskId,
            CancellationToken cancellationToken)
        {
            async Task<RunbookRun> CreateInTransaction(IOctopusQueryExecutor queryExecutor, CancellationToken ct)
            {
                // The factory calls below go through the executor returned by As with the current
                // principal, not through the raw query executor.
                var transactionalQueryExecutor = queryExecutor.As(principal, null);
                // The model is built inside the unit of work, so its id allocation and store reads
                // are part of the same call as the factory's work.
                var created = await CreateRunbookRunModel(resource, runbookId, ct);

                // Given a parent server task id, the run is created as a child of that task.
                // Otherwise it is created as a standalone run. No additional variables are passed
                // in either case.
                if (parentServerTaskId != null)
                {
                    await runbookRunFactory.CreateChildRunbookRun(parentServerTaskId,
                        transactionalQueryExecutor,
                        created,
                        runbookId,
                        user,
                        runQueueTime,
                        resource.QueueTimeExpiry,
                        additionalVariables: null,
                        promptedVariableValueProvider: promptedVariableValueProvider,
                        isScheduledRunbookRun,
                        cancellationToken);
                }
                else
                {
                    await runbookRunFactory.CreateRunbookRun(transactionalQueryExecutor,
                        created,
                        runbookId,
                        user,
                        runQueueTime,
                        resource.QueueTimeExpiry,
                        additionalVariables: null,
                        promptedVariableValueProvider: promptedVariableValueProvider,
                        isScheduledRunbookRun: isScheduledRunbookRun,
                        cancellationToken);
                }

                return created;
            }

            return PerformInUnitOfWork();

            async Task<RunbookRun> PerformInUnitOfWork()
            {
                // Execute runs CreateInTransaction with the cancellation token of the outer method
                // and labels the operation "CreateRunbookRun".
                var created = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, RunbookRun>(CreateInTransaction, cancellationToken, "CreateRunbookRun");

                // Published after Execute returns, so if the transactional body throws, no event
                // is sent.
                await mediator.Publish(new RunbookRunCreatedEvent("ServerTaskQueue"), cancellationToken);

                return created;
            }
        }

        /// <summary>
        /// Loads the runbook, project, snapshot and environment again for each resource, using the
        /// snapshot and environment ids that the resource carries. It rejects environment types
        /// that cannot host a run.
        /// </summary>
        async Task<RunbookRun> CreateRunbookRunModel(RunbookRunResource resource, RunbookIdentifier runbookIdentifier, CancellationToken cancellationToken)
        {
            var runbook = await runbookStore.GetAsync(runbookIdentifier, cancellationToken);
            var project = await projectStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            var runbookSnapshot = await runbookSnapshotStore.GetAsync(resource.RunbookSnapshotId, cancellationToken);
            var environment = await environmentStore.GetAsync(resource.EnvironmentId.Value, cancellationToken);

            // Parent environments can never host a run, and ephemeral environments accept only
            // untenanted runs. For example, a resource with TenantId set and an ephemeral
            // environment fails here.
            if (environment.Type == DeploymentEnvironmentType.Parent)
                throw new DomainException("Runbook runs cannot be created for parent environments.");

            if (environment.Type == DeploymentEnvironmentType.Ephemeral && resource.TenantId != null)
                throw new DomainException("Tenanted runs cannot be created for ephemeral environments.");

            // The id is allocated only after the environment checks pass, so rejected resources do
            // not consume an id.
            var id = await idAllocator.AllocateIdAsync<RunbookRun, string>(cancellationToken);
            // The tenant constructor argument is left at its default, and the tenant is recorded
            // only through the TenantId property taken from the resource.
            var run = new RunbookRun(id,
                project,
                runbook,
                runbookSnapshot,
                environment,
                tenant: default,
                default(SnapshotGitReference?))
            {
                ForcePackageDownload = resource.ForcePackageDownload,
                UseGuidedFailure = resource.UseGuidedFailure,
                TenantId = resource.TenantId,
                Comments = resource.Comments,
                DebugMode = resource.DebugMode.GetDebugMode(),
                FailTargetDiscovery = resource.FailTargetDiscovery,
                ChangeRequestSettings = resource.ChangeRequestSettings
            };

            // Priority, machine inclusion and exclusion lists, and skipped actions are applied
            // through the Change methods after construction rather than in the object initializer.
            run.ChangePriority(resource.Priority);
            run.ChangeSpecificMachineIds(resource.SpecificMachineIds);
            run.ChangeExcludedMachineIds(resource.ExcludedMachineIds);
            run.ChangeSkipActions(resource.SkipActions);

            return run;
        }
    }
}
