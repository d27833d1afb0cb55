/*
 * Creates runbook runs by supplying runbook-specific behaviour to the generic ExecutionFactory.
 * Both public entry points go through InnerCreateRunbookRun, which checks the license and loads
 * the runbook, the run's snapshot and the snapshot's frozen process with all permissions. It
 * bundles these into a CreateRunbookRunInfo and hands control to the base CreateExecution. The
 * protected overrides then receive that info object as their shared state: they validate
 * environment, tenant, user and step actions, build the server task, queued event, name and
 * manifest variables, and look up earlier snapshots and runs of the same runbook. A non-null
 * ParentServerTaskId in the info marks a child run and is passed on to the weight calculation and
 * the server task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.WebPortal;
using Octopus.Data.Model.User;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Validators;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    /// <summary>
    /// Specialises the base factory with RunbookRun as the execution, string as its id type,
    /// RunbookSnapshot in the role of the release, and CreateRunbookRunInfo as the per-call context
    /// passed to every hook.
    /// </summary>
    public class RunbookRunFactory : ExecutionFactory<RunbookRun, string, RunbookSnapshot, RunbookRunFactory.CreateRunbookRunInfo>, IRunbookRunFactory
    {
        /// <summary>
        /// Used only to work out the server task's queue-time expiry.
        /// </summary>
        readonly IClock clock;
        readonly ICachedLicenseChecker cachedLicenseChecker;
        /// <summary>
        /// Produces the manifest variable collection for a new run; see CreateManifestVariables.
        /// </summary>
        readonly IRunbookRunManifestFactory manifestFactory;
        /// <summary>
        /// Supplies the listen prefixes passed into the manifest factory.
        /// </summary>
        readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;
        readonly IServerTaskFactory serverTaskFactory;
        readonly IValidateRunbookCanExecuteInEnvironment runbookCanExecuteInEnvironment;
        /// <summary>
        /// Read with all permissions in InnerCreateRunbookRun to load the runbook being run.
        /// </summary>
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        /// <summary>
        /// Computes the task weight; the result differs by whether the run has a parent task.
        /// </summary>
        readonly IExecutionWeightCalculator executionWeightCalculator;
        /// <summary>
        /// Read only for the singleton features configuration, whose DefaultPowerShellEdition goes
        /// into the manifest.
        /// </summary>
        readonly IDocumentStore<FeaturesConfiguration, string> featuresConfigurationDocumentStore;

        /// <summary>
        /// Most dependencies are forwarded unchanged to the base class; only the ten stored below
        /// are used directly by this class.
        /// </summary>
        public RunbookRunFactory(IClock clock,
                                 IRunbookRunManifestFactory manifestFactory,
                                 IExpandVariableService expandVariableService,
                                 IRawEventStore eventStore,
                                 ICachedLicenseChecker cachedLicenseChecker,
                                 INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore,
                                 IServerTaskFactory serverTaskFactory,
                                 IControlTypeRegistry controlTypeRegistry,
                                 IVariableTypeRegistry variableTypeRegistry,
                                 IValidateRunbookCanExecuteInEnvironment runbookCanExecuteInEnvironment,
                                 TagTesterFactory tagTesterFactory,
                                 ICertificatesApplyToTenantValidator certificatesApplyToTenantValidator,
                                 IDocumentStore<Project, string> projectDocumentStore,
                                 IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
                                 IDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
                                 IDocumentStore<Tenant, string> tenantDocumentStore,
                                 IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
                                 IDocumentStore<ServerTask, string> serverTaskDocumentStore,
                                 IDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezeDocumentStore,
                                 IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
                                 ICanonicalTagNameMapper canonicalTagNameMapper,
                                 IEndpointService endpointService,
                                 IExecutionWeightCalculator executionWeightCalculator,
                                 IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
                                 IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
                                 MachinesToDeployToFilterAndValidator machinesToDeployToFilterAndValidator,
                                 IFrozenDeploymentEnvironmentValidator frozenDeploymentEnvironmentValidator,
                                 CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle,
                                 IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore,
                                 IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
                                 IDocumentStore<FeaturesConfiguration, string> featuresConfigurationDocumentStore) : base(expandVariableService,
                                                                                                              eventStore,
                                                                                                              controlTypeRegistry,
                                                                                                              variableTypeRegistry,
                                                                                                              tagTesterFactory,
                                                                                                              certificatesApplyToTenantValidator,
                                                                                                              projectDocumentStore,
                                                                                                              libraryVariableSetDocumentStore,
                                                                                                              tenantVariableDocumentStore,
                                                                                                              tenantDocumentStore,
                                                                                                              deploymentEnvironmentDocumentStore,
                                                                                                              serverTaskDocumentStore,
                                                                                                              freezeDocumentStore,
                                                                                                              endpointService,
                                                                                                              projectGroupDocumentStore,
                                                                                                              tagSetDocumentStore,
                                                                                                              machinesToDeployToFilterAndValidator,
                                                                                                              frozenDeploymentEnvironmentValidator,
                                                                                                              commonVariableScopedDeploymentsFeatureToggle,
                                                                                                              platformHubAccountDocumentStore,
                                                                                                              projectTemplateSnapshotLoader)
        {
            this.clock = clock;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.manifestFactory = manifestFactory;
            this.nodeWebPortalConfigurationStore = nodeWebPortalConfigurationStore;
            this.serverTaskFactory = serverTaskFactory;
            this.runbookCanExecuteInEnvironment = runbookCanExecuteInEnvironment;
            this.runbookDocumentStore = runbookDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.executionWeightCalculator = executionWeightCalculator;
            this.featuresConfigurationDocumentStore = featuresConfigurationDocumentStore;
        }

        /// <summary>
        /// Expression-bodied, so each read builds a new count-based policy of 90 items.
        /// GetRetentionPeriod returns it for every environment.
        /// </summary>
        public static TentacleRetentionPolicy DefaultTentacleRetentionPolicy =>
            new CountBasedTentacleRetentionPolicy(90, RetentionPolicyUnit.Items);

        /// <summary>
        /// Variables owned by a runbook run are wrapped in RunbookRunVariables rather than the base
        /// variable set type.
        /// </summary>
        protected override VariableSet CreateVariableSet(SpaceId spaceId, string ownerId, VariableCollection variables = null) =>
            new RunbookRunVariables(spaceId, ownerId, variables);

        /// <summary>
        /// Entry point for a top-level run: parentServerTaskId is left at its null default, so the
        /// run is weighted and created as a non-child task.
        /// </summary>
        public async Task CreateRunbookRun(IOctopusQueryExecutor queryExecutor, RunbookRun runbookRun, RunbookIdentifier runbookId, User user, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry,
            IEnumerable<VariableDeclaration> additionalVariables, IPromptedVariableValueProvider promptedVariableValueProvider, bool isScheduledRunbookRun, CancellationToken cancellationToken)
        {
            await InnerCreateRunbookRun(queryExecutor, runbookRun, runbookId, user, queueTime, queueTimeExpiry, additionalVariables, promptedVariableValueProvider, isScheduledRunbookRun,
                cancellationToken);
        }

        /// <summary>
        /// Same path as CreateRunbookRun, except the parent task id is passed on. In
        /// CreateServerTask it makes isChildDeployment true and is recorded on the new server task.
        /// </summary>
        public async Task CreateChildRunbookRun(ServerTaskId parentServerTaskId, IOctopusQueryExecutor queryExecutor, RunbookRun runbookRun, RunbookIdentifier runbookId, User user,
            DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry,
            IEnumerable<VariableDeclaration> additionalVariables, IPromptedVariableValueProvider promptedVariableValueProvider, bool isScheduledRunbookRun, CancellationToken cancellationToken)
        {
            await InnerCreateRunbookRun(queryExecutor, runbookRun, runbookId, user, queueTime, queueTimeExpiry, additionalVariables, promptedVariableValueProvider, isScheduledRunbookRun,
                cancellationToken, parentServerTaskId: parentServerTaskId);
        }

        /// <summary>
        /// Environment permission is decided entirely by the runbook validator, using the runbook
        /// carried in the info object. The environments list is not consulted here.
        /// </summary>
        protected override async Task ValidateCanDeployToEnvironment(IOctopusQueryExecutor queryExecutor, List<StaticDeploymentEnvironment> environments, Tenant tenant, DeploymentEnvironmentBase environment,
                                                              CreateRunbookRunInfo createExecutionInfo, CancellationToken cancellationToken)
        {
            await runbookCanExecuteInEnvironment.Validate(queryExecutor, createExecutionInfo.Runbook, tenant, environment, cancellationToken);
        }

        /// <summary>
        /// The await only satisfies the async signature. The retention policy does not depend on
        /// the environment, the environment list or the runbook.
        /// </summary>
        protected override async Task<TentacleRetentionPolicy> GetRetentionPeriod(DeploymentEnvironmentBase environment, List<StaticDeploymentEnvironment> environments,
                                                                                  CreateRunbookRunInfo createExecutionInfo, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return DefaultTentacleRetentionPolicy;
        }

        /// <summary>
        /// Builds the server task that will execute the run.
        /// </summary>
        protected override async ValueTask<ServerTask> CreateServerTask(RunbookRun execution, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry, Tenant tenant,
                                                                         Project project, RunbookSnapshot runbookSnapshot, DeploymentEnvironmentBase environment,
                                                                         CreateRunbookRunInfo createInfo, CancellationToken cancellationToken)
        {
            // A run counts as a child when the info carries a parent task id, for example one
            // created through CreateChildRunbookRun.
            var weight = await executionWeightCalculator.Calculate(execution, isChildDeployment: createInfo.ParentServerTaskId is not null, cancellationToken);

            // The expiry is recomputed from the requested queue time, the optional expiry and the
            // clock before being handed to the task factory. The parent id, null for top-level
            // runs, is passed through as well.
            return await serverTaskFactory.RunbookRun(createInfo.Runbook, execution, project, runbookSnapshot, environment, tenant, queueTime,
                                                      GetQueueTimeExpiry(queueTime, queueTimeExpiry, clock), weight, createInfo.ParentServerTaskId, cancellationToken);
        }

        /// <summary>
        /// Records that the run was queued. The runbook comes from the info object, because the
        /// snapshot alone is not passed to the event builder as a runbook.
        /// </summary>
        protected override async Task CreateExecutionQueuedEvent(IOctopusQueryExecutor queryExecutor, IRawEventStore eventStore, Project project, RunbookSnapshot runbookSnapshot, RunbookRun runbookRun, DeploymentEnvironmentBase environment, Tenant tenant,
                                                                  bool isScheduledDeployment, DateTimeOffset queueTime, CreateRunbookRunInfo createInfo, CancellationToken cancellationToken)
        {
            var queuedEvent = RunbookRunEventBuilder.BuildRunbookRunQueuedEvent(runbookRun.SpaceId,
                                                                                createInfo.Runbook,
                                                                                runbookRun,
                                                                                project,
                                                                                tenant,
                                                                                runbookSnapshot,
                                                                                environment,
                                                                                isScheduledDeployment,
                                                                                queueTime);
            // The event is written through a system-runner executor, so storing it does not depend
            // on the caller's own permissions.
            await eventStore.StoreAsync(queryExecutor.AsSystemRunner(), queuedEvent, cancellationToken);
        }

        protected override RunbookSnapshot GetPreviousRelease(IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, RunbookSnapshot release, Project project)
        {
            // Picks the most recently assembled snapshot of the same runbook in the project other
            // than this one. Returns null when none exists.
            return queryExecutorAsUserWithAllPermissions.Query<RunbookSnapshot>()
                                                        .Where(r => r.ProjectId == project.Id.ToProjectId() && r.RunbookId == release.RunbookId && r.Id != release.Id)
                                                        .OrderByDescending(r => r.Assembled)
                                                        .FirstOrDefault();
        }

        protected override RunbookSnapshot GetPreviousReleaseForEnvironment(IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, Project project, DeploymentEnvironmentBase environment, RunbookSnapshot release)
        {
            // The snapshot of the latest run of this runbook in this environment with another
            // snapshot, or null if there is none.
            if (environment == null)
                return null;

            // The environment id is converted once, outside the query expression, and then
            // compared against each run's EnvironmentId.
            var environmentId = environment.Id.ToDeploymentEnvironmentId();
            // Runs only record a snapshot id, so the newest matching run is found first, ordered
            // by its Created time.
            var previous = queryExecutorAsUserWithAllPermissions.Query<RunbookRun>()
                                                                .Where(r => r.ProjectId == project.Id.ToProjectId() && r.RunbookId == release.RunbookId && r.EnvironmentId == environmentId && r.RunbookSnapshotId != release.Id)
                                                                .OrderByDescending(r => r.Created)
                                                                .FirstOrDefault();

            // Loads the snapshot that newest run used; with no matching run the result is null.
            return previous != null ? queryExecutorAsUserWithAllPermissions.Load<RunbookSnapshot>(previous.RunbookSnapshotId) : null;
        }

        /// <summary>
        /// Runbook steps are checked by RunbookStepActionsValidator against the runbook and its
        /// frozen process taken from the info argument, honouring skipped actions and the resolved
        /// variables.
        /// </summary>
        protected override void ValidateDeploymentProcessActions(Project project, DeploymentEnvironmentBase environment, Tenant tenant, ITenantTagTester tenantTagTester, BaseTagTesterFactory tagTesterFactory, CreateRunbookRunInfo createExecutionInfo, ReadOnlyVariableCollection variables, ReferenceCollection skipActions, CreateRunbookRunInfo info)
        {
            new RunbookStepActionsValidator().ValidateActions(project, info.Runbook, info.RunbookProcess, environment, tenant, tenantTagTester, tagTesterFactory, skipActions, variables);
        }

        /// <summary>
        /// Uses the runbook variant of the scenario check, so whether an action applies is judged
        /// by runbook rules for environment, tenant tags, variables and skips.
        /// </summary>
        protected override bool AppliesToScenario(DeploymentAction action, DeploymentEnvironmentBase environment, ITenantTagTester tenantTagTester, BaseTagTesterFactory tagTesterFactory,
                                           CreateRunbookRunInfo createExecutionInfo, ReadOnlyVariableCollection variables, string[] skipped = null)
        {
            return action.AppliesToScenarioForRunbooks(environment, tenantTagTester, tagTesterFactory, variables, skipped);
        }

        /// <summary>
        /// Every run must be attributable to a user. A missing user or one with an empty username
        /// both stop creation with a RunbookRunCreationFailedException that appends the remedy
        /// text.
        /// </summary>
        protected override void ValidateUsername(IUser user)
        {
            if (user == null)
            {
                throw new RunbookRunCreationFailedException(
                    @"No user has been associated with this Runbook Run. Due to auditing requirements the user who instigates Runbook Run must be recorded. Runbook Runs generated by the auto-events should still record as being by the SystemUser",
                    true);
            }

            // This check comes after the null check, so the message can read user.Id.
            if (string.IsNullOrEmpty(user.Username))
            {
                throw new RunbookRunCreationFailedException($"The user `{user.Id}` marked as creating this Runbook Run appears to have an empty Username. " +
                                                            "Due to auditing requirements the user who instigates Runbook Run must be recorded.",
                    true);
            }
        }

        /// <summary>
        /// Sets fields that depend on the runbook rather than on variables. The await only
        /// satisfies the async signature.
        /// </summary>
        protected override async Task FillOutExecutionProperties(IOctopusQueryExecutor queryExecutor, RunbookRun execution, DeploymentEnvironmentBase environment, Tenant tenant,
            Project project, IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, CreateRunbookRunInfo createExecutionInfo, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // A run is marked published only when its snapshot id equals the runbook's
            // PublishedRunbookSnapshotId. Running any other snapshot of the same runbook leaves it
            // false.
            execution.IsPublished = createExecutionInfo.Runbook.PublishedRunbookSnapshotId == execution.RunbookSnapshotId;
            // Records which frozen process the run used, converted to the legacy string id form
            // stored on the run.
            execution.FrozenRunbookProcessId = createExecutionInfo.RunbookProcess.Id.ToLegacyStringId();
            // The name is unique only among runs of the same snapshot in the same environment; see
            // GetDeploymentName.
            execution.Name = GetDeploymentName(queryExecutorAsUserWithAllPermissions, environment, createExecutionInfo.Snapshot, tenant);
        }

        /// <summary>
        /// Runbook runs set no execution properties from variables, so this override does nothing.
        /// </summary>
        protected override async Task FillOutExecutionPropertiesWithVariables(IOctopusQueryExecutor queryExecutor, RunbookRun execution, DeploymentEnvironmentBase environment, Tenant tenant,
            Project project, IDictionary<string, string> allTargets, VariableCollection variables, RunbookSnapshot snapshot, CancellationToken token)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds a run name such as "Run on Production", or "Run on Production for TenantA" when a
        /// tenant is given. It then makes the name unique against earlier runs of the same snapshot
        /// in the same environment.
        /// </summary>
        static string GetDeploymentName(IReadQueryExecutor transaction, DeploymentEnvironmentBase environment, RunbookSnapshot runbookSnapshot, Tenant tenant)
        {
            // Reads environment.Id, so the environment must not be null here. Prior names are
            // collected into a set that ignores case, so "run on production" counts as taken when
            // "Run on Production" is the candidate.
            var priorRunbookRuns = transaction.Query<RunbookRun>()
                                              .Where(r => r.RunbookSnapshotId == runbookSnapshot.Id)
                                              .Where(r => r.EnvironmentId == environment.Id.ToDeploymentEnvironmentId())
                                              .Select(r => r.Name)
                                              .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var name = tenant == null ? $"Run on {environment.Name}" : $"Run on {environment.Name} for {tenant.Name}";
            // The predicate tells UniquifyStringFriendly which candidate names are already taken.
            // A first run gets the base name unchanged; later runs get a variant the set does not
            // contain.
            return name.UniquifyStringFriendly(s => priorRunbookRuns.Contains(s));
        }

        /// <summary>
        /// Follows the latest successful task to its run, then the run to its snapshot. A null
        /// task, a missing RunbookRunId argument or a run that does not load yields (null, null).
        /// The tuple is ordered snapshot first, then run.
        /// </summary>
        protected override (RunbookSnapshot, RunbookRun) GetPreviousSuccessfulExecutionForEnvironment(IOctopusQueryExecutor queryExecutor, ServerTask? latestSuccessfulExecutionTask)
        {
            // The null-conditional chain turns a null task or a missing argument value into a null
            // id, so no load is attempted.
            var runbookRunId = latestSuccessfulExecutionTask?.Arguments.GetValue(Octopus.Core.Resources.BuiltInTasks.RunbookRun.Arguments.RunbookRunId)?.ToString();
            RunbookRun runbookRun = null;
            
            if (!string.IsNullOrEmpty(runbookRunId))
            {
                runbookRun = queryExecutor.Load<RunbookRun>(runbookRunId);
            }

            RunbookSnapshot runbookSnapshot = null;

            if (runbookRun != null)
            {
                // The snapshot is loaded only once a run is known, since its id comes from the
                // run.
                runbookSnapshot = queryExecutor.Load<RunbookSnapshot>(runbookRun.RunbookSnapshotId);
            }

            return (runbookSnapshot, runbookRun);
        }

        /// <summary>
        /// Narrows the base query to tasks of the snapshot's runbook. Without this, a successful
        /// run of another runbook in the same project, environment and tenant could be picked as
        /// the previous success.
        /// </summary>
        protected override IQueryable<ServerTask> LastSuccessfulExecutionTaskQuery(Project project, DeploymentEnvironmentBase environment, Tenant tenant, RunbookSnapshot snapshot)
        {
            return base.LastSuccessfulExecutionTaskQuery(project, environment, tenant, snapshot)
                       .Where(task => task.RunbookId == snapshot.RunbookId);
        }

        /// <summary>
        /// Failures raised through the base class surface as RunbookRunCreationFailedException,
        /// keeping the caller's choice of whether the remedy text is appended.
        /// </summary>
        protected override DomainException CreateFailedException(string message, bool appendRemedy = true)
        {
            return new RunbookRunCreationFailedException(message, appendRemedy);
        }

        /// <summary>
        /// Runbook runs may proceed with no deployment targets, whatever the snapshot.
        /// </summary>
        protected override bool AllowDeploymentsToNoTargets(RunbookSnapshot snapshot)
        {
            return true;
        }

        /// <summary>
        /// With a tenant, the only check is that the tenant is connected to the project and
        /// environment. Without one, the run is refused only for a runbook whose mode is Tenanted
        /// when the environment is not ephemeral.
        /// </summary>
        protected override void ValidateTenantConnection(Tenant tenant, Project project, DeploymentEnvironmentBase environment, CreateRunbookRunInfo createInfo)
        {
            if (tenant != null)
            {
                ValidateTenantEnvironmentIsConnected(tenant, project, environment);
                return;
            }

            // Reached only for untenanted runs. An untenanted run of a Tenanted runbook in an
            // ephemeral environment passes, and so does any runbook whose mode is not Tenanted.
            var runbook = createInfo.Runbook;
            // if a runbook is connected to a tenanted project in some way then the runbook runs as a tenant
            if (runbook.MultiTenancyMode == TenantedDeploymentMode.Tenanted && environment is EphemeralDeploymentEnvironment == false)
            {
                // The message names the runbook and project, suggests both remedies and appends a
                // documentation link, with the remedy flag set.
                throw CreateFailedException($@"{runbook.Name} in {project.Name} can only be run against tenants. Either run this runbook against a tenant, or configure this runbook to allow running untenanted. {OctoLink.Create("MultiTenantProjectTenantRequired")}", true);
            }
        }

        /// <summary>
        /// Gathers the manifest variables through the manifest factory. It adds node listen
        /// prefixes, the run's retention period, a version finder that works with all permissions,
        /// and the configured default PowerShell edition. The previous-success tuple is passed as
        /// execution first, then snapshot, which is the reverse of its field order.
        /// </summary>
        protected override async Task<VariableCollection> CreateManifestVariables(IOctopusQueryExecutor queryExecutor, RunbookRun execution, User user, CreateRunbookRunInfo createInfo, RunbookSnapshot snapshot, Project project,
            IProcess deploymentProcess, DeploymentEnvironmentBase environment, ServerTask task, ProjectGroup projectGroup,
            VariableCollection projectVariables, VariableCollection libraryVariables, VariableCollection processTemplateVariables, VariableCollection projectTemplateVariables, VariableCollection projectTemplateParameterValues, RunbookSnapshot previousRelease,
            RunbookSnapshot previousReleaseForEnvironment, (RunbookSnapshot snapshot, RunbookRun execution) previousSuccessfulExecutionForEnvironment, Tenant tenant, Space space, VariableCollection tenantVariables,
            IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, ICollection<Certificate> certificates, ICollection<SpaceAccount> accounts, ICollection<PlatformHubAccount> platformHubAccounts, CancellationToken cancellationToken)
        {
            // Read on every call; the features configuration is stored as a single document under
            // its singleton id.
            var featuresConfiguration = await featuresConfigurationDocumentStore.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);
            return await manifestFactory.CollectForRunbookRunCreation(nodeWebPortalConfigurationStore.GetListenPrefixes(), execution, project, createInfo.Runbook, deploymentProcess, environment, snapshot, task, execution.TentacleRetentionPeriod, projectGroup, user, projectVariables, libraryVariables, processTemplateVariables, projectTemplateVariables, projectTemplateParameterValues, previousRelease,
                                                                      previousReleaseForEnvironment, previousSuccessfulExecutionForEnvironment.execution, previousSuccessfulExecutionForEnvironment.snapshot, tenant, space, canonicalTagNameMapper, tenantVariables, new ActionTemplateVersionFinder(queryExecutorAsUserWithAllPermissions), certificates, accounts, platformHubAccounts, featuresConfiguration.DefaultPowerShellEdition,
                                                                      cancellationToken);
        }

        /// <summary>
        /// The shared path for top-level and child runs. runbookRun must already carry its
        /// RunbookSnapshotId, because the snapshot and, through it, the steps are loaded from that
        /// id.
        /// </summary>
        async Task InnerCreateRunbookRun(IOctopusQueryExecutor queryExecutor, RunbookRun runbookRun, RunbookIdentifier runbookId, User user, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry,
            IEnumerable<VariableDeclaration> additionalVariables,
            IPromptedVariableValueProvider promptedVariableValueProvider, bool isScheduledRunbookRun, CancellationToken cancellationToken,
            ServerTaskId parentServerTaskId = null)
        {
            // The license is checked before anything is loaded, so a non-compliant license stops
            // creation with its compliance summary as the message.
            var licenseCheckResult = cachedLicenseChecker.CheckCurrentLicense();
            if (!licenseCheckResult.IsCompliant)
            {
                throw new RunbookRunCreationFailedException(licenseCheckResult.GetComplianceSummaryMessage(true), true);
            }

            // Elevated access is used only to load the runbook, snapshot and process. The base
            // CreateExecution still receives the caller's own executor.
            var queryExecutorAsUserWithAllPermissions = queryExecutor.AsUserWithAllPermissions();

            var runbook = await runbookDocumentStore.AsUserWithAllPermissions().GetAsync(runbookId, cancellationToken);
            // LoadRequiredAsync is used for the snapshot and process, while the runbook comes from
            // the document store's GetAsync.
            var snapshot = await queryExecutorAsUserWithAllPermissions.LoadRequiredAsync<RunbookSnapshot>(runbookRun.RunbookSnapshotId, cancellationToken);

            // The steps come from the snapshot's frozen process, not from the runbook's current
            // process, so later edits to the runbook do not change what this run executes.
            var steps = await queryExecutorAsUserWithAllPermissions.LoadRequiredAsync<RunbookProcess, RunbookProcessIdentifier>(snapshot.FrozenRunbookProcessId, cancellationToken);

            // This info object is the shared context every override above receives as createInfo
            // or createExecutionInfo.
            var createExecutionInfo = new CreateRunbookRunInfo(runbook, snapshot, steps, parentServerTaskId);

            await CreateExecution(queryExecutor, runbookRun, user, queueTime, queueTimeExpiry, additionalVariables, promptedVariableValueProvider, isScheduledRunbookRun, createExecutionInfo, cancellationToken);
        }

        /// <summary>
        /// Immutable per-call context carrying the runbook, its snapshot, the frozen process and
        /// the optional parent task id into the base factory's hooks.
        /// </summary>
        public class CreateRunbookRunInfo : ICreateExecutionInfo
        {
            public CreateRunbookRunInfo(
                Runbook runbook,
                RunbookSnapshot snapshot,
                RunbookProcess steps,
                ServerTaskId parentServerTaskId)
            {
                Runbook = runbook;
                Snapshot = snapshot;
                RunbookProcess = steps;
                ParentServerTaskId = parentServerTaskId;
            }

            public Runbook Runbook { get; }
            public RunbookSnapshot Snapshot { get; }
            public RunbookProcess RunbookProcess { get; }
            /// <summary>
            /// Null for top-level runs and set for child runs. Read in CreateServerTask to choose
            /// the child weight and link the new task to its parent.
            /// </summary>
            public ServerTaskId ParentServerTaskId { get; }
            /// <summary>
            /// Exposes the frozen runbook process through the process type the base factory works
            /// with.
            /// </summary>
            public IProcess Process => RunbookProcess;
            /// <summary>
            /// Always null here: no channel is involved when creating a runbook run.
            /// </summary>
            public Channel ChannelMaybe => null;
        }
    }
}
