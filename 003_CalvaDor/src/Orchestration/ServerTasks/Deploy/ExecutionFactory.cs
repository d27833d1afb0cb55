/*
 * Creates and records one queued execution, such as a deployment or a run, for a project snapshot,
 * together with its server task and its stored manifest variable set, and rejects the request with
 * a domain exception when a check fails. CreateExecution runs the steps in a fixed order: it loads
 * and validates the project, environment and tenant, inserts the execution, adds the server task,
 * gathers variables from several sources, chooses actions and machines, checks feeds, accounts and
 * certificates, saves the variable set, and raises the queued event. Subclasses supply the
 * abstract hooks, including how the task, the manifest variables and the failure exception are
 * built, while this class owns the ordering. The shared state is only the injected stores and
 * services. Two query executors are used side by side: the caller's own and one elevated to all
 * permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.Extensions;
using Octopus.Core.Data;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Deployments;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy.Validators;
using Octopus.Shared;
using Octopus.Shared.Links;
using Octopus.Variables;
using Octopus.Variables.Special;
using LifecycleId = CalvaDor.MessageContracts.Features.Projects.LifecycleId;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    /// <summary>
    /// A generic base for execution factories. TExecution is the record being created and is keyed
    /// by TKey. TSnapshot is the frozen snapshot it runs from. TCreateInfo carries the request
    /// through the nested ICreateExecutionInfo, which supplies the snapshot, the process and an
    /// optional channel. Every failure raised here goes through the subclass's
    /// CreateFailedException, so each subclass decides the exception type and how the message
    /// reads.
    /// </summary>
    public abstract class ExecutionFactory<TExecution, TKey, TSnapshot, TCreateInfo>
        where TExecution : class, IExecution<TKey>
        where TKey : class
        where TSnapshot : class, ISnapshot
        where TCreateInfo : ExecutionFactory<TExecution, TKey, TSnapshot, TCreateInfo>.ICreateExecutionInfo
    {
        /// <summary>
        /// Loads certificates and accounts that are referenced by variables of those types, and
        /// loads platform hub accounts from template variables. All three lists feed into
        /// CreateManifestVariables.
        /// </summary>
        private readonly IExpandVariableService expandVariableService;
        /// <summary>
        /// Used only by being passed on to CreateExecutionQueuedEvent, which is the final step of
        /// CreateExecution.
        /// </summary>
        private readonly IRawEventStore eventStore;
        /// <summary>
        /// Resolves control types. It gives tenant template values their variable type and is used
        /// to decide whether an action template parameter refers to an account.
        /// </summary>
        private readonly IControlTypeRegistry controlTypeRegistry;
        /// <summary>
        /// Supplies the variable types linked to account documents. These drive account expansion
        /// and the account parameter checks on action templates.
        /// </summary>
        private readonly IVariableTypeRegistry variableTypeRegistry;
        /// <summary>
        /// Builds the tenant tag tester and is handed to every scope evaluation, target role lookup
        /// and tenant applicability check in this class.
        /// </summary>
        private readonly TagTesterFactory tagTesterFactory;
        /// <summary>
        /// Checks the merged certificate list, from variables and from machine endpoints, against
        /// the tenant and project, near the end of CreateExecution.
        /// </summary>
        private readonly ICertificatesApplyToTenantValidator certificatesApplyToTenantValidator;
        /// <summary>
        /// Checks the target environment against deployment freezes at the queue time.
        /// </summary>
        private readonly IFrozenDeploymentEnvironmentValidator frozenDeploymentEnvironmentValidator;
        /// <summary>
        /// This and the next four stores are passed only to TenantVariableLoader when tenant
        /// variables are evaluated.
        /// </summary>
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        private readonly IDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
        private readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        private readonly IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        /// <summary>
        /// Its whole query is handed to the freeze validator, which then applies its own filtering.
        /// </summary>
        private readonly IDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezeDocumentStore;
        /// <summary>
        /// Used with all permissions to add the new task, to update its concurrency tag, and to
        /// query the most recent successful task.
        /// </summary>
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        /// <summary>
        /// Reads client and server certificate thumbprints and account ids from machine endpoints.
        /// </summary>
        private readonly IEndpointService endpointService;
        /// <summary>
        /// The project group is fetched with all permissions and passed to CreateManifestVariables.
        /// </summary>
        private readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        /// <summary>
        /// Read through a full-table cache when specific target tag ids are turned into tag names.
        /// </summary>
        private readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
        /// <summary>
        /// Picks the machines in the environment that match the target roles and validates them.
        /// Failures surface through CreateFailedException.
        /// </summary>
        private readonly MachinesToDeployToFilterAndValidator machinesToDeployToFilterAndValidator;
        /// <summary>
        /// When enabled, this changes how tenant variables are scoped to environments, both in
        /// loading and in ConvertTenantVariables.
        /// </summary>
        private readonly CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle;
        /// <summary>
        /// Passed into platform hub account loading so that account variables in template-sourced
        /// collections can be resolved.
        /// </summary>
        private readonly IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore;
        /// <summary>
        /// Loads project template variables and parameter values when the snapshot names a project
        /// template version.
        /// </summary>
        private readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        /// <summary>
        /// Only stores each dependency. Nothing is checked or loaded until CreateExecution runs.
        /// </summary>
        protected ExecutionFactory(IExpandVariableService expandVariableService,
            IRawEventStore eventStore,
            IControlTypeRegistry controlTypeRegistry,
            IVariableTypeRegistry variableTypeRegistry,
            TagTesterFactory tagTesterFactory,
            ICertificatesApplyToTenantValidator certificatesApplyToTenantValidator,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore,
            IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezeDocumentStore,
            IEndpointService endpointService,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
            MachinesToDeployToFilterAndValidator machinesToDeployToFilterAndValidator,
            IFrozenDeploymentEnvironmentValidator frozenDeploymentEnvironmentValidator,
            CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle,
            IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
        {
            this.expandVariableService = expandVariableService;
            this.eventStore = eventStore;
            this.controlTypeRegistry = controlTypeRegistry;
            this.variableTypeRegistry = variableTypeRegistry;
            this.tagTesterFactory = tagTesterFactory;
            this.certificatesApplyToTenantValidator = certificatesApplyToTenantValidator;
            this.projectDocumentStore = projectDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.freezeDocumentStore = freezeDocumentStore;
            this.endpointService = endpointService;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.tagSetDocumentStore = tagSetDocumentStore;
            this.machinesToDeployToFilterAndValidator = machinesToDeployToFilterAndValidator;
            this.frozenDeploymentEnvironmentValidator = frozenDeploymentEnvironmentValidator;
            this.commonVariableScopedDeploymentsFeatureToggle = commonVariableScopedDeploymentsFeatureToggle;
            this.platformHubAccountDocumentStore = platformHubAccountDocumentStore;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        /// <summary>
        /// Orchestrates a single execution from start to finish. The caller must have set
        /// EnvironmentId, and optionally TenantId, on the execution before calling. A failed check
        /// throws, which stops the remaining steps. Steps that run before the throw stay done, such
        /// as the insert made partway through. queueTime is used for the freeze check, the server
        /// task and the queued event. isScheduledDeployment is used only for that event.
        /// </summary>
        protected async Task CreateExecution(
            IOctopusQueryExecutor queryExecutor,
            TExecution execution,
            User user,
            DateTimeOffset queueTime,
            DateTimeOffset? queueTimeExpiry,
            IEnumerable<VariableDeclaration>? additionalVariables,
            IPromptedVariableValueProvider? promptedVariableValueProvider,
            bool isScheduledDeployment,
            TCreateInfo createInfo,
            CancellationToken cancellationToken)
        {
            // The snapshot gives the project, space and variable set snapshot ids that every later
            // load depends on.
            var snapshot = createInfo.Snapshot;

            // The project is loaded through the caller's executor, not the elevated one, unlike
            // the space and the variable loads further down.
            var project = queryExecutor.LoadRequired<Project>(snapshot.ProjectId.Value);

            // The environment comes from the execution, not from the snapshot, so one snapshot can
            // be run against any environment the caller sets.
            var environment = queryExecutor.LoadRequired<DeploymentEnvironmentBase>(execution.EnvironmentId.Value);
            // A null TenantId means an untenanted run. A tenant that is present but disabled is
            // rejected before any other work is done.
            var tenant = execution.TenantId == null ? null : queryExecutor.LoadRequired<Tenant>(execution.TenantId.Value);
            if (tenant != null && tenant.IsDisabled)
                throw CreateFailedException($"{tenant.Name} is disabled, so it cannot be deployed. Please modify the tenant settings to re-enable the tenant and try again.");

            // The space, variable sets, feeds, certificates, previous releases and the variable
            // set insert go through this elevated executor. The execution insert, the environment
            // list and the final update use the caller's executor.
            var queryExecutorAsUserWithAllPermissions = queryExecutor.AsUserWithAllPermissions();

            // This call uses CancellationToken.None, so cancelling the request does not interrupt
            // the project group fetch.
            var projectGroup = await projectGroupDocumentStore.Get(project.ProjectGroupId, QueryOptions.AsUserWithAllPermissions(), CancellationToken.None);

            var deploymentProcess = createInfo.Process;
            var space = queryExecutorAsUserWithAllPermissions.LoadRequired<Space>(snapshot.SpaceId.Value);

            // The mapped tenant may be null. The tester is reused for certificate and account
            // expansion and for every AppliesToScenario and ValidateDeploymentProcessActions call.
            var tenantTagTester = await tagTesterFactory.TenantTagTesterForAsync(cancellationToken, TenantMapper.Map(tenant));

            // The disabled project check only runs after the environment, tenant, space and
            // project group loads have finished.
            if (project.IsDisabled)
                throw CreateFailedException($"{project.Name} is disabled, so it cannot be deployed. Please modify the project settings to re-enable the project and try again.");

            // The subclass tenant connection check and username check run before anything is
            // written.
            ValidateTenantConnection(tenant, project, environment, createInfo);
            ValidateUsername(user);

            // Load and validate tenant variables up front.
            var tenantVariables = await GetAndValidateTenantVariables(queryExecutorAsUserWithAllPermissions, tenant, project, environment, cancellationToken);

            // The identity fields are set here so that FillOutExecutionProperties and the insert
            // that follows see the project and the user who deployed.
            execution.ProjectId = project.Id.ToProjectId();
            execution.DeployedBy = user.Username;
            execution.DeployedById = user.Id.Value;

            // The subclass fills the remaining fields here, because the insert on the next line
            // persists the execution in its current state.
            await FillOutExecutionProperties(queryExecutor, execution, environment, tenant, project, queryExecutorAsUserWithAllPermissions, createInfo, cancellationToken);

            // From this point the execution is stored. Its Id is needed later to name the manifest
            // variable set. Fields set after this line reach storage only through the Update near
            // the end.
            await queryExecutor.InsertAsync(execution, cancellationToken);

            // Both previous-release lookups are subclass hooks. Their results are used only to
            // build the manifest variables.
            var previousRelease = GetPreviousRelease(queryExecutorAsUserWithAllPermissions, snapshot, project);
            var previousReleaseForEnvironment = GetPreviousReleaseForEnvironment(queryExecutorAsUserWithAllPermissions, project, environment, snapshot);
            // All static environments visible to the caller. The environment-rule check and the
            // retention lookup both use this list.
            var allEnvironments = queryExecutor.Query<StaticDeploymentEnvironment>().ToList();

            // The freeze check uses queueTime rather than the current time, so a scheduled
            // execution is judged by when it will run.
            frozenDeploymentEnvironmentValidator.Validate<TExecution>(freezeDocumentStore.Query(), environment, project, queueTime);

            await ValidateCanDeployToEnvironment(queryExecutor, allEnvironments, tenant, environment, createInfo, cancellationToken);
            // The retention policy comes from the subclass and is stored on the execution as a
            // resource form.
            var retentionPeriod = await GetRetentionPeriod(environment, allEnvironments, createInfo, cancellationToken);

            execution.TentacleRetentionPeriod = retentionPeriod.ToRetentionPeriodResource();

            // The project variables are the snapshot's project variable set, then the defaults of
            // the project's own templates, then any additional variables the caller passed, in
            // that order.
            var projectVariables = GetProjectVariables(queryExecutorAsUserWithAllPermissions, snapshot, project, additionalVariables);

            // The library variables are each library set snapshotted in the release, plus template
            // defaults from the library sets the project includes now.
            var libraryVariables = GetLibraryVariables(queryExecutorAsUserWithAllPermissions, snapshot, project);

            var processTemplateVariables = GetProcessTemplateVariables(queryExecutorAsUserWithAllPermissions, snapshot);

            // Both project template collections are empty unless the snapshot carries a project
            // template version id and a space id.
            var projectTemplateVariables = await GetProjectTemplateVariables(snapshot, cancellationToken);

            var projectTemplateParameterValues = await GetProjectTemplateParameterValues(snapshot, cancellationToken);

            // The subclass builds the task. The base class stores it with all permissions before
            // linking it to the execution.
            var task = await CreateServerTask(execution, queueTime, queueTimeExpiry, tenant, project, snapshot, environment, createInfo, cancellationToken);

            await serverTaskDocumentStore.AsUserWithAllPermissions().Add(task, cancellationToken);

            // The execution is not saved again until the Update further down, so this TaskId
            // reaches storage only then.
            execution.TaskId = task.Id; // Set this immediately
            // The query is sorted newest first by CompletedTime, so FirstOrDefault picks the
            // latest matching success, or null when there is none.
            var lastSuccessfulExecutionTask = LastSuccessfulExecutionTaskQuery(project, environment, tenant, snapshot).FirstOrDefault();
            var previousSuccessfulExecutionForEnvironment = GetPreviousSuccessfulExecutionForEnvironment(queryExecutor, lastSuccessfulExecutionTask);

            // Certificates referenced by Certificate-typed variables across the project, library
            // and tenant collections, in the scope of this project, environment, channel and
            // tenant. Problems are raised through CreateFailedException.
            var certificates = expandVariableService.LoadAndValidateExpandVariable<Certificate>(
                "certificate",
                "certificates",
                new List<VariableType> { VariableType.Certificate },
                queryExecutorAsUserWithAllPermissions,
                projectVariables,
                libraryVariables,
                tenantVariables,
                null,
                project,
                deploymentProcess,
                environment,
                createInfo.ChannelMaybe,
                tenant,
                tenantTagTester,
                s => CreateFailedException(s));
            // Accounts are expanded the same way as certificates, but they match any variable type
            // that the registry links to account documents.
            var accounts = expandVariableService.LoadAndValidateExpandVariable<SpaceAccount>(
                "account", "accounts",
                variableTypeRegistry.GetVariableTypesForDocument(DocumentType.Account).ToList(),
                queryExecutorAsUserWithAllPermissions,
                projectVariables,
                libraryVariables,
                tenantVariables,
                null,
                project,
                deploymentProcess,
                environment,
                createInfo.ChannelMaybe,
                tenant,
                tenantTagTester,
                s => CreateFailedException(s));
            // Platform hub accounts are resolved only from the process template and project
            // template collections and their parameter values, not from project or library
            // variables.
            var platformHubAccounts = await expandVariableService.LoadPlatformHubAccounts(
                environment,
                processTemplateVariables,
                projectTemplateVariables,
                projectTemplateParameterValues,
                variableTypeRegistry.GetVariableTypesForDocument(DocumentType.Account).ToList(),
                platformHubAccountDocumentStore,
                cancellationToken);
            // The subclass builds the full manifest collection. The returned instance is then
            // changed in place below, by prompted values and target tag variables, before it is
            // stored as the variable set.
            var variables = await CreateManifestVariables(queryExecutor,
                                                          execution,
                                                          user,
                                                          createInfo,
                                                          snapshot,
                                                          project,
                                                          deploymentProcess,
                                                          environment,
                                                          task,
                                                          projectGroup!,
                                                          projectVariables,
                                                          libraryVariables,
                                                          processTemplateVariables,
                                                          projectTemplateVariables,
                                                          projectTemplateParameterValues,
                                                          previousRelease,
                                                          previousReleaseForEnvironment,
                                                          previousSuccessfulExecutionForEnvironment,
                                                          tenant,
                                                          space,
                                                          tenantVariables,
                                                          queryExecutorAsUserWithAllPermissions,
                                                          certificates,
                                                          accounts,
                                                          platformHubAccounts,
                                                          cancellationToken);

            // The actions are checked against a read-only view of the manifest variables as they
            // stand before prompted values are applied.
            ValidateDeploymentProcessActions(project, environment, tenant, tenantTagTester, tagTesterFactory, createInfo, new ReadOnlyVariableCollection(variables), execution.SkipActions, createInfo);

            // These are the enabled actions that the subclass says apply to this environment,
            // tenant, channel and skip list. They drive both machine selection and the feed and
            // account checks.
            var relevantActionsForThisDeployment = deploymentProcess.GetAllResolvedEnabledActions()
                                                                    .Where(x => AppliesToScenario(x, environment, tenantTagTester, tagTesterFactory, createInfo, new ReadOnlyVariableCollection(variables), execution.SkipActions?.ToArray()))
                                                                    .ToList();

            // The union of target roles across all relevant actions. Machine selection uses it to
            // know which roles are needed.
            var targetRoles = new ReferenceCollection(relevantActionsForThisDeployment.SelectMany(action => deploymentProcess.GetTargetRoles(action.Id, new ReadOnlyVariableCollection(variables), tagTesterFactory)));

            // Each action is kept with its own role set, so the filter further down can drop
            // actions whose roles no chosen machine has.
            var actionsAndTargetRoles = relevantActionsForThisDeployment.Select(action => new
            {
                action,
                actionTargetRoles = new ReferenceCollection(deploymentProcess.GetTargetRoles(action.Id, new ReadOnlyVariableCollection(variables), tagTesterFactory))
            }).ToList();

            // AllowDeploymentsToNoTargets lets the subclass decide whether an empty machine result
            // is acceptable for this snapshot.
            var machines = GetAndValidateMachinesToDeployTo(queryExecutorAsUserWithAllPermissions,
                                                            environment,
                                                            execution,
                                                            tenant,
                                                            targetRoles,
                                                            AllowDeploymentsToNoTargets(snapshot));

            // The variables are evaluated for the whole execution rather than for one step:
            // project, environment, tenant, channel, process owner and user scope, with no
            // DeploymentStep scope.
            var nonNullVariables = variables.ToDictionary(GetScopeScenario(null, project, environment, tenant, createInfo), tagTesterFactory);
            // When the concurrency tag variable resolves to a value, the task, which is already
            // stored, is updated so it carries that tag. Otherwise the tag set by CreateServerTask
            // stays.
            var tfState = nonNullVariables.Get(SpecialVariables.ServerTask.ConcurrencyTag);
            if (tfState != null)
            {
                task.ConcurrencyTag = tfState;
                await serverTaskDocumentStore.AsUserWithAllPermissions().Update(task, cancellationToken);
            }

            // Prompted values are applied after machine selection and the concurrency tag lookup,
            // so those two steps saw the declared values rather than the prompted ones.
            SetPromptedValues(queryExecutorAsUserWithAllPermissions, promptedVariableValueProvider, deploymentProcess, snapshot, environment, libraryVariables.AsReadOnly(), variables);

            // A map from target id to name, passed to the subclass hook below. Duplicate machine
            // ids would make ToDictionary throw.
            var deploymentTargets = machines.ToDictionary(k => k.Id, m => m.Name);

            if (execution.SpecificTargetTagIds.Any())
            {
                // The ids are joined with commas. For example, ids TagSets-1/Web and TagSets-2/Db
                // give "TagSets-1/Web,TagSets-2/Db".
                variables.AddOrReplace(new VariableDeclaration(SpecialVariables.Deployment.SpecificTargetTagIds, string.Join(",", execution.SpecificTargetTagIds.Select(id => id.Value))));

                var resolvedTagNames = await ResolveTagNamesFromIds(execution.SpecificTargetTagIds, cancellationToken);
                if (resolvedTagNames.Any())
                {
                    // Ids that match no tag are left out of the names, so the names variable can
                    // list fewer entries than the ids variable. When none match, it is not written
                    // at all.
                    variables.AddOrReplace(new VariableDeclaration(SpecialVariables.Deployment.SpecificTargetTagNames, string.Join(",", resolvedTagNames)));
                }
            }

            // The subclass sees the final manifest variables and the chosen targets here, before
            // they are saved.
            await FillOutExecutionPropertiesWithVariables(queryExecutor, execution, environment, tenant, project, deploymentTargets, variables, snapshot, cancellationToken);

            // The variable set's database id comes from the owning execution, which ties one
            // manifest set to each execution id.
            var variableSet = CreateVariableSet(execution.SpaceId, execution.Id, variables);
            variableSet.WithId<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(VariableSet.GetIdStringForOwner<TExecution, TKey>(execution)));
            queryExecutorAsUserWithAllPermissions.Insert(variableSet);
            // The link to the manifest set is set on the execution now. It is persisted by the
            // Update that follows.
            execution.ManifestVariableSetId = variableSet.Id.ToLegacyStringId();

            // This single update persists TaskId, the retention period, ManifestVariableSetId and
            // whatever the subclass hooks set after the insert.
            queryExecutor.AsSystemRunner().Update(execution);

            // An action is kept when it targets no roles, or when any of its roles matches a role
            // on a chosen machine, ignoring case. Each action is checked against its own target
            // roles. For example, an action with roles {web, db} is kept on a machine that has
            // only "Web".
            var actionAndTargetRolesThatApplyToTheEnvironment = actionsAndTargetRoles.Where(a =>
                                                                                                a.actionTargetRoles.None()
                                                                                                || a.actionTargetRoles.Any(actionRole =>
                                                                                                                               machines
                                                                                                                                   .SelectMany(m => m.Roles)
                                                                                                                                   .Contains(actionRole, StringComparer.OrdinalIgnoreCase)))
                                                     .Select(a => a.action)
                                                     .ToList();

            // Every feed visible with all permissions is loaded once and then matched against the
            // feeds referenced by packages.
            var feeds = queryExecutorAsUserWithAllPermissions.Query<Feed>().ToList();
            // Only the actions that apply to the chosen machines are checked. An action whose
            // roles match no chosen machine is not checked, even if its feed is missing.
            ValidateFeedsAvailable(actionAndTargetRolesThatApplyToTheEnvironment, variables, project, environment, feeds, tenant, createInfo);

            // The accounts referenced by the remaining actions, their step templates and the
            // chosen machines' endpoints must exist, must fit the environment and must be allowed
            // for the tenant.
            await ValidateRequiredAccountsExistAndBelongToTargetEnvironment(actionAndTargetRolesThatApplyToTheEnvironment, machines, queryExecutorAsUserWithAllPermissions, variables, project, environment, tenant, createInfo, cancellationToken);

            var certificatesUsedByMachines = LoadCertificatesUsedByDeploymentTargets(queryExecutorAsUserWithAllPermissions, machines);
            // Certificates used by machine endpoints are merged in without duplicates, so the
            // tenant check below covers them as well as the variable certificates.
            certificates.AddRangeUnique(certificatesUsedByMachines);
            ValidateCertificatesApplyToTenant(certificates, tenant, project);

            // The queued event is the final step, so it is raised only after every check has
            // passed.
            await CreateExecutionQueuedEvent(queryExecutor, eventStore, project, snapshot, execution, environment, tenant, isScheduledDeployment, queueTime, createInfo, cancellationToken);
        }

        /// <summary>
        /// Any result that is not an IFailureResult is treated as passing. A failure's error text
        /// becomes the exception message.
        /// </summary>
        private void ValidateCertificatesApplyToTenant(ICollection<Certificate> certificates, Tenant? tenant, Project project)
        {
            if (certificatesApplyToTenantValidator.ValidateCertificatesApplyToTenant(certificates, tenant, project) is Octopus.Data.IFailureResult validationError)
                throw CreateFailedException(validationError.ErrorString);
        }

        /// <summary>
        /// Gathers the certificate thumbprints from each machine endpoint, both client and server,
        /// then drops blank ones and duplicates and loads the matching certificates. An endpoint
        /// that cannot report a kind gives no thumbprints for it.
        /// </summary>
        private ICollection<Certificate> LoadCertificatesUsedByDeploymentTargets(IOctopusQueryExecutor queryExecutor,
                                                                                 IReadOnlyCollection<DeploymentTarget> machines)
        {
            var clientCertificateIds = machines.SelectMany(m =>
                {
                    if (!endpointService.TryGetClientCertificates(m.Endpoint, out var clientCertThumbprints))
                        return [];

                    return clientCertThumbprints;
                })
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList();

            var exchangeCertificateIds = machines.SelectMany(m =>
                {
                    if (!endpointService.TryGetServerCertificates(m.Endpoint, out var exchangeCertThumbprints))
                        return [];

                    return exchangeCertThumbprints;
                })
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList();

            // Union removes ids found in both lists. For example, client {A, B} and server {B, C}
            // give {A, B, C}.
            var allCertificateIds = clientCertificateIds.Union(exchangeCertificateIds).Distinct().ToList();

            // With no thumbprints there is no LoadMany call, and an empty array is returned.
            var certificatesUsedByMachines = Array.Empty<Certificate>();
            if (allCertificateIds.Any())
            {
                certificatesUsedByMachines = queryExecutor.LoadMany<Certificate>(allCertificateIds).ToArray();
            }

            return certificatesUsedByMachines;
        }

        /// <summary>
        /// Finds successful tasks for this project and environment, newest completion first,
        /// matching the tenant exactly. Subclasses may override it. The environment is treated as
        /// non-null here.
        /// </summary>
        protected virtual IQueryable<ServerTask> LastSuccessfulExecutionTaskQuery(Project project,
                                                                                  DeploymentEnvironmentBase? environment,
                                                                                  Tenant? tenant,
                                                                                  TSnapshot snapshot)
        {
            var query = serverTaskDocumentStore
                        .AsUserWithAllPermissions()
                        .Query()
                        .OrderByDescending(task => task.CompletedTime)
                        .Where(task => task.ProjectId == project.Id.ToProjectId())
                        .Where(task => task.EnvironmentId == environment!.Id.ToDeploymentEnvironmentId())
                        .Where(task => task.State == ServerTaskState.Success);

            // all tenants must match, or none match for non-tenanted deployments
            return tenant == null
                ? query.Where(task => task.TenantId == null)
                : query.Where(task => task.TenantId == tenant.Id.ToTenantId());
        }

        /// <summary>
        /// The public counterpart of the tenant variable load. It evaluates and converts tenant
        /// variables like GetAndValidateTenantVariables, but it does not reject missing values. The
        /// tenant must not be null.
        /// </summary>
        public static async Task<VariableCollection> GetTenantVariables(Tenant tenant,
                                                                        Project project,
                                                                        DeploymentEnvironmentBase? environment,
                                                                        IControlTypeRegistry controlTypeRegistry,
                                                                        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                                                                        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
                                                                        IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
                                                                        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
                                                                        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
                                                                        IOctopusQueryExecutor queryExecutor,
                                                                        ITenantMissingVariableFinder missingVariableFinder,
                                                                        CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle,
                                                                        CancellationToken cancellationToken)
        {
            var evaluatedTenantVariables = await EvaluateTenantVariables(tenant,
                                                                         project,
                                                                         environment,
                                                                         projectDocumentStore,
                                                                         libraryVariableSetDocumentStore,
                                                                         tenantVariableDocumentStore,
                                                                         tenantDocumentStore,
                                                                         deploymentEnvironmentDocumentStore,
                                                                         queryExecutor,
                                                                         commonVariableScopedDeploymentsFeatureToggle,
                                                                         cancellationToken);
            var tenantVariables = ConvertTenantVariables(tenant, project, environment, evaluatedTenantVariables, controlTypeRegistry, commonVariableScopedDeploymentsFeatureToggle);
            return tenantVariables;
        }

        /// <summary>
        /// Returns an empty collection for an untenanted run. Otherwise it fails when any tenant
        /// template has no value and no default, then converts the values into scoped declarations.
        /// </summary>
        protected async Task<VariableCollection> GetAndValidateTenantVariables(IOctopusQueryExecutor queryExecutor,
                                                                               Tenant? tenant,
                                                                               Project project,
                                                                               DeploymentEnvironmentBase? environment,
                                                                               CancellationToken cancellationToken)
        {
            var evaluatedTenantVariables = await EvaluateTenantVariables(tenant,
                                                                         project,
                                                                         environment,
                                                                         projectDocumentStore,
                                                                         libraryVariableSetDocumentStore,
                                                                         tenantVariableDocumentStore,
                                                                         tenantDocumentStore,
                                                                         deploymentEnvironmentDocumentStore,
                                                                         queryExecutor,
                                                                         commonVariableScopedDeploymentsFeatureToggle,
                                                                         cancellationToken);

            // Each missing entry is expected to carry its template, whose name is reported.
            var missingTenantVariables = evaluatedTenantVariables.Where(v => v.IsMissing)
                                                                 .Select(p => p.MissingVariableTemplate!.VariableName)
                                                                 .ToList();

            // For example, tenant T1 lacking Region and Url gives "T1 is missing variable values:
            // Region, Url." followed by the guidance and a link. appendRemedy is false because the
            // message already says how to resolve it.
            if (missingTenantVariables.Any())
                throw CreateFailedException($"{tenant!.Name} is missing variable values: {string.Join(", ", missingTenantVariables)}.{Environment.NewLine}" +
                    "Either provide a value for the tenant or configure a default value for the variable template. " +
                    OctoLink.Create("MultiTenantVariables"), false);

            var tenantVariables = ConvertTenantVariables(tenant, project, environment, evaluatedTenantVariables, controlTypeRegistry, commonVariableScopedDeploymentsFeatureToggle);
            return tenantVariables;
        }

        /// <summary>
        /// Returns an empty list for a null tenant. Because of this, ConvertTenantVariables never
        /// reaches its tenant! dereference for an untenanted run. Otherwise a new loader is built
        /// for each call. A null environment is passed on as a null environment id.
        /// </summary>
        private static async Task<List<EvaluatedTenantVariable>> EvaluateTenantVariables(Tenant? tenant,
                                                                                         Project project,
                                                                                         DeploymentEnvironmentBase? environment,
                                                                                         IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                                                                                         IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
                                                                                         IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
                                                                                         IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
                                                                                         IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
                                                                                         IOctopusQueryExecutor queryExecutor,
                                                                                         CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle,
                                                                                         CancellationToken cancellationToken)
        {
            if (tenant == null)
                return [];
            var tenantVariableLoader = new TenantVariableLoader(projectDocumentStore,
                                                                libraryVariableSetDocumentStore,
                                                                tenantVariableDocumentStore,
                                                                tenantDocumentStore,
                                                                deploymentEnvironmentDocumentStore,
                                                                queryExecutor,
                                                                commonVariableScopedDeploymentsFeatureToggle);
            var evaluatedTenantVariables = await tenantVariableLoader.Get(tenant.Id.ToTenantId(), project.Id.ToProjectId(), environment?.Id.ToDeploymentEnvironmentId(), cancellationToken);
            return evaluatedTenantVariables;
        }

        /// <summary>
        /// Turns each evaluated value into a declaration named by its template and scoped to the
        /// tenant. With the toggle off, a project-level value in environment E1 is scoped to
        /// tenant, project and E1. With the toggle on, the same value listing environments {E1, E2}
        /// is scoped to tenant, project and {E1, E2}. A non-project value that lists no
        /// environments is scoped to the tenant alone.
        /// </summary>
        private static VariableCollection ConvertTenantVariables(Tenant? tenant,
                                                                 Project project,
                                                                 DeploymentEnvironmentBase? environment,
                                                                 List<EvaluatedTenantVariable> tenantVariables,
                                                                 IControlTypeRegistry controlTypeRegistry,
                                                                 CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle)
        {
            var tenantVariable = new VariableCollection(tenantVariables.Select(v =>
                                                                               {
                                                                                   var missingVariable = v.MissingVariableTemplate!;
                                                                                   var scopeSpecification = new ScopeSpecificationBuilder(ScopeField.Tenant, tenant!.Id);
                                                                                   if (v.IsProject)
                                                                                   {
                                                                                       scopeSpecification.Set(ScopeField.Project, project.Id);

                                                                                       // CommonVariableScopedDeployments makes this obsolete
                                                                                       if (!commonVariableScopedDeploymentsFeatureToggle.IsEnabled && environment != null)
                                                                                           scopeSpecification.Set(ScopeField.Environment, environment.Id);
                                                                                   }

                                                                                   // we only want to set environments, if we have them, and the feature toggle is enabled
                                                                                   if (commonVariableScopedDeploymentsFeatureToggle.IsEnabled)
                                                                                   {
                                                                                       // When EnvironmentIds is null, this comparison is
                                                                                       // false, so no environment scope is added.
                                                                                       if (v.EnvironmentIds?.Count > 0)
                                                                                           scopeSpecification.Set(ScopeField.Environment, new ScopeValue(v.EnvironmentIds.Select(envId => envId.Value)));
                                                                                   }

                                                                                   // The value may be null. Sensitive templates are
                                                                                   // typed Sensitive regardless of their control type.
                                                                                   // Otherwise the type comes from the control type
                                                                                   // registry.
                                                                                   return new VariableDeclaration(missingVariable.Id,
                                                                                                                  missingVariable.VariableName,
                                                                                                                  v.Value?.Value,
                                                                                                                  missingVariable.IsSensitive()
                                                                                                                      ? VariableType.Sensitive
                                                                                                                      : missingVariable.GetVariableType(controlTypeRegistry),
                                                                                                                  scopeSpecification.Build());
                                                                               }));
            return tenantVariable;
        }

        /// <summary>
        /// Library variables come first from every library variable set snapshotted in the release,
        /// then from template defaults of the library sets the project includes at the time of the
        /// call, not at the time of the snapshot.
        /// </summary>
        protected static VariableCollection GetLibraryVariables(IReadQueryExecutor queryExecutor,
                                                                ISnapshot release,
                                                                Project project)
        {
            var libraryVariables = new VariableCollection();

            foreach (var lvs in release.LibraryVariableSetSnapshots)
            {
                var set = queryExecutor.LoadRequired<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(lvs.VariableSetSnapshotId));
                libraryVariables.AddRange(set.Variables);
            }

            // When the project includes no sets, no LoadMany call is made and no template defaults
            // are added.
            if (project.IncludedLibraryVariableSetIds.Any())
            {
                var includedLibraryVariableSet = queryExecutor.LoadMany<LibraryVariableSet>(project.IncludedLibraryVariableSetIds);
                libraryVariables.AddRange(includedLibraryVariableSet.SelectMany(AddTemplates));
            }

            return libraryVariables;
        }

        /// <summary>
        /// The order within the collection is snapshot variables, then project template defaults,
        /// then additional variables.
        /// </summary>
        protected static VariableCollection GetProjectVariables(IReadQueryExecutor queryExecutor,
                                                                ISnapshot release,
                                                                Project project,
                                                                IEnumerable<VariableDeclaration>? additionalVariables)
        {
            var projectVariables = new VariableCollection();

            projectVariables.AddRange(queryExecutor.Load<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(release.ProjectVariableSetSnapshotId)).Variables);

            projectVariables.AddRange(AddTemplates(project));

            if (additionalVariables != null)
                projectVariables.AddRange(additionalVariables);

            return projectVariables;
        }

        /// <summary>
        /// Concatenates the variables of every process template variable set snapshot in the
        /// release. When there are none, the result is empty.
        /// </summary>
        protected static VariableCollection GetProcessTemplateVariables(IReadQueryExecutor queryExecutor, ISnapshot release)
        {
            var projectVariables = new VariableCollection();

            foreach (var processTemplateVariableSetSnapshotId in release.ProcessTemplateVariableSetSnapshotIds)
            {
                var set = queryExecutor.LoadRequired<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(processTemplateVariableSetSnapshotId));
                projectVariables.AddRange(set.Variables);
            }

            return projectVariables;
        }

        /// <summary>
        /// Both the version id and the space id must be set. If either is null, an empty collection
        /// is returned instead of calling the loader.
        /// </summary>
        protected async Task<VariableCollection> GetProjectTemplateVariables(ISnapshot snapshot, CancellationToken cancellationToken)
        {
            if (snapshot.ProjectTemplateVersionId is not null && snapshot.SpaceId is not null)
            {
                var projectTemplateSnapshot = await projectTemplateSnapshotLoader.LoadVariables(snapshot.ProjectTemplateVersionId, snapshot.SpaceId, cancellationToken);
                return projectTemplateSnapshot.ToVariableCollection();
            }

            return new VariableCollection();
        }

        /// <summary>
        /// Follows the same guard as GetProjectTemplateVariables, but loads the parameter values
        /// chosen for the template version.
        /// </summary>
        protected async Task<VariableCollection> GetProjectTemplateParameterValues(ISnapshot snapshot, CancellationToken cancellationToken)
        {
            if (snapshot.ProjectTemplateVersionId is not null && snapshot.SpaceId is not null)
            {
                var projectTemplateParams = await projectTemplateSnapshotLoader.LoadProjectTemplateParameterValues(
                    snapshot.ProjectTemplateVersionId,
                    snapshot.SpaceId, cancellationToken);
                return projectTemplateParams.ToVariableCollection();
            }

            return new VariableCollection();
        }

        /// <summary>
        /// Only templates with a default produce a variable. The variable is named after the
        /// template and takes the default's value and its sensitive flag.
        /// </summary>
        static IEnumerable<VariableDeclaration> AddTemplates(IHaveTemplates owner)
        {
            return owner.Templates.Where(template => template.HasDefault)
               .Select(template => new VariableDeclaration(template.Name, template.DefaultValue!.Value!, template.DefaultValue.IsSensitive));
        }

        /// <summary>
        /// Reloads the project variable set snapshot to find prompted declarations, gathers the
        /// values the provider supplied, and rejects required prompts left blank. It then replaces
        /// each declaration's variables in place with the supplied value.
        /// </summary>
        private void SetPromptedValues(IReadQueryExecutor queryExecutor,
                                       IPromptedVariableValueProvider promptedVariableValueProvider,
                                       IProcess deploymentProcess,
                                       ISnapshot release,
                                       DeploymentEnvironmentBase? environment,
                                       ReadOnlyVariableCollection libraryVariables,
                                       VariableCollection variables)
        {
            var set = queryExecutor.LoadRequired<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(release.ProjectVariableSetSnapshotId));

            var promptedDeclarations = PromptedValue.GetPromptedDeclarations(deploymentProcess, environment, set.Variables, libraryVariables, tagTesterFactory, release);
            var allPromptedValues = PromptedValue.GetPromptedValues(promptedVariableValueProvider, promptedDeclarations);
            // Whitespace counts as blank. A required prompt given " " is rejected, while an
            // optional prompt given " " passes.
            var invalidPromptedValues = allPromptedValues.Where(e => e.Declaration.Prompt!.Required && string.IsNullOrWhiteSpace(e.ProvidedValue)).ToList();
            if (invalidPromptedValues.Count > 0)
                throw CreateFailedException("Please provide a value for the following variables: " + string.Join(", ", invalidPromptedValues.Select(p => string.IsNullOrWhiteSpace(p.Declaration.Prompt!.Label) ? p.Declaration.Name : p.Declaration.Prompt.Label).ToArray()));

            foreach (var prompted in allPromptedValues)
            {
                // The matches are copied to a list first, so the loop below walks the copy while
                // Replace changes variables. Several variables can share one declaration id.
                var declarationVariableOfInterest = variables.Where(v => v.Id == prompted.Declaration.Id).ToList();
                // If we have a value, replace with an 'overridden variable'
                if (prompted.ProvidedValue != null)
                {
                    foreach (var declarationVariable in declarationVariableOfInterest)
                    {
                        // The duplicate takes the same id with the prompted value, and it takes
                        // the original's place in the collection.
                        var replacementVariable = declarationVariable.DuplicateWithId(v => { v.Value = prompted.ProvidedValue; });

                        variables.Replace(declarationVariable, replacementVariable);
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to the shared validator and copies the result to an array, so later code can
        /// enumerate it many times without querying again.
        /// </summary>
        private IReadOnlyList<DeploymentTarget> GetAndValidateMachinesToDeployTo(IOctopusQueryExecutor queryExecutor,
                                                                                 DeploymentEnvironmentBase environment,
                                                                                 TExecution execution,
                                                                                 Tenant? tenant,
                                                                                 ReferenceCollection targetRoles,
                                                                                 bool allowDeploymentsToNoTargets)
        {
            return machinesToDeployToFilterAndValidator.GetAndValidateMachinesToDeployTo<TExecution, TKey>(
                        queryExecutor,
                        environment,
                        execution,
                        tenant,
                        targetRoles,
                        allowDeploymentsToNoTargets,
                        s => CreateFailedException(s))
                   .ToArray();
        }

        /// <summary>
        /// Builds the scope used to evaluate variables. Null parts are skipped. The local worker
        /// and Kubernetes agent flags are set to "True" in every scenario. Tenant tags are added
        /// only when the tenant has at least one. Passing a null action gives scope for the whole
        /// execution with no step scope.
        /// </summary>
        private static ScopeScenario GetScopeScenario(DeploymentAction? action, Project project, DeploymentEnvironmentBase? environment, Tenant? tenant, TCreateInfo createInfo)
        {
            var scopeSpecification = new ScopeSpecificationBuilder()
                  .SetIfNotNull(ScopeField.DeploymentStep, action?.Id)
                  .SetIfNotNull(ScopeField.Project, project?.Id)
                  .SetIfNotNull(ScopeField.Environment, environment?.Id) //May be null during prepare deployment and for some task types
                  .SetIfNotNull(ScopeField.Tenant, tenant?.Id)
                  .SetIfNotNull(ScopeField.Channel, createInfo?.ChannelMaybe?.Id)
                  .SetIfNotNull(ScopeField.IncludingLocalWorker, true.ToString())
                  .SetIfNotNull(ScopeField.IncludingKubernetesAgent, true.ToString())
                  .SetIfNotNull(ScopeField.Process, createInfo?.Process.OwnerId)
                  .SetUser(); // This allows you to use the #{Octopus.User...} variables during deployment.

            // Assigning the indexer directly replaces any Tag scope, so the tenant's tags are the
            // only tag values in the scenario.
            if (tenant != null && tenant.TenantTags.Any())
                scopeSpecification[ScopeField.Tag] = new ScopeValue(tenant.GetTenantTags());

            return new ScopeScenario(scopeSpecification);
        }

        /// <summary>
        /// Collects the account ids or names from three places: the actions' own account settings,
        /// the account parameters of their step templates, and the target endpoints. It fails on
        /// references that cannot be found, on accounts scoped to other environments, and on
        /// accounts the tenant may not use.
        /// </summary>
        private async Task ValidateRequiredAccountsExistAndBelongToTargetEnvironment(IEnumerable<DeploymentAction> relevantActionsForThisDeployment,
                                                                                     IEnumerable<Machine> deploymentTargets,
                                                                                     IReadQueryExecutor queryExecutor,
                                                                                     VariableCollection variables,
                                                                                     Project project,
                                                                                     DeploymentEnvironmentBase environment,
                                                                                     Tenant? tenant,
                                                                                     TCreateInfo createInfo,
                                                                                     CancellationToken cancellationToken)
        {
            // Each action gets its own variable dictionary in step scope and its step template.
            // Only actions that need an account directly, or through their template, are kept.
            var actionsWithAccountsAndTheirReferencedAccountIdOrName = relevantActionsForThisDeployment
                .Select(action => new
                {
                    action,
                    variables = variables.ToDictionary(GetScopeScenario(action, project, environment, tenant, createInfo), tagTesterFactory),
                    actionTemplate = LoadActionTemplate(queryExecutor, action)
                }).Where(x => x.action.RequiresAccount()
                              || (x.actionTemplate != null && x.actionTemplate.RequiresAccount(controlTypeRegistry, variableTypeRegistry)))
                .ToArray();

            // An action's account setting may be an expression. It is resolved with that action's
            // scoped variables.
            var accountIdsOrNamesReferencedByActions = actionsWithAccountsAndTheirReferencedAccountIdOrName
                .Where(x => x.action.RequiresAccount())
                .Select(x => TemplateVariableResolver.ResolveVariable(x.variables, x.action.GetAccountIdOrExpression()))
                .ToArray();

            // For a template that needs an account, every account-typed parameter is resolved
            // through the action's variables by the parameter's variable name.
            var accountIdsOrNamesReferencedBySelectedActionTemplateParameters = actionsWithAccountsAndTheirReferencedAccountIdOrName
                .Where(x => x.actionTemplate != null && x.actionTemplate.RequiresAccount(controlTypeRegistry, variableTypeRegistry))
                .SelectMany(atv => atv.actionTemplate!.Parameters,
                            (atv, parameter) => new
                            {
                                atv,
                                parameter
                            })
                .Where(x => x.parameter.IsAccount(controlTypeRegistry, variableTypeRegistry))
                .Select(x => TemplateVariableResolver.ResolveVariable(x.atv.variables, x.parameter.VariableName)!)
                .ToArray();

            // Account ids tied to the chosen machines' endpoints. Empty entries are removed.
            var accountIdOrNamesReferencedByRunbookTrigger = deploymentTargets
                                                            .SelectMany(x =>
                                                            {
                                                                endpointService.TryGetAccountIds(x.Endpoint, out var ids);
                                                                return ids;
                                                            })
                                                            .Where(a => !string.IsNullOrEmpty(a))
                                                            .ToList();

            // The three sources are merged and de-duplicated, then sorted so that error messages
            // list references in a stable order.
            var uniqueAccountIdsOrNames = accountIdsOrNamesReferencedByActions
                                         .Union(accountIdsOrNamesReferencedBySelectedActionTemplateParameters)
                                         .Union(accountIdOrNamesReferencedByRunbookTrigger)
                                         .Distinct()
                                         .OrderBy(x => x)
                                         .ToArray();

            // With no account references there is nothing to look up or check.
            if (!uniqueAccountIdsOrNames.Any())
                return;

            var uniqueAccounts = await GetAccountsByIdOrName(uniqueAccountIdsOrNames, queryExecutor, cancellationToken);

            // A reference counts as found when it equals either the Id or the Name of a loaded
            // account.
            var missingAccounts = uniqueAccountIdsOrNames
                                 .Where(x => !uniqueAccounts.Any(a => a.Id == x || a.Name == x))
                                 .OrderBy(x => x)
                                 .ToArray();

            // References that still contain "#{" are expressions that did not resolve. They are
            // left out of the missing-account error. For example, "#{AzureAccount}" is not
            // reported, while "Accounts-9" is.
            var accountsContainingUnresolvedVariablesInId = missingAccounts.Where(x => x.Contains("#{")).ToArray();
            var missingAccountsMinusUnresolvedVariableAccounts = missingAccounts.Except(accountsContainingUnresolvedVariablesInId).ToArray();
            if (missingAccountsMinusUnresolvedVariableAccounts.Any())
                throw CreateFailedException(
                                            missingAccountsMinusUnresolvedVariableAccounts.Length == 1
                                                ? "Couldn't find an account with the Id " + missingAccountsMinusUnresolvedVariableAccounts.Single().EscapeAndQuoteForLogValueDisplay() + ". Perhaps the account has been deleted? Either select another account, or create a new account and select it."
                                                : "Couldn't find accounts with the Ids " + missingAccountsMinusUnresolvedVariableAccounts.StringJoin(" or ", s => s.EscapeAndQuoteForLogValueDisplay()) + ". Perhaps these accounts have been deleted? Either select other accounts, or create new accounts and select those."
                                           );

            // The deployment environment is always included. For an ephemeral environment its
            // parent is also checked, so an account scoped to the parent E1 passes for an
            // ephemeral child of E1.
            var environmentIdsToCheckAreScopedToAccount = new List<DeploymentEnvironmentId>(1) { environment.Id.ToDeploymentEnvironmentId() };
            if (environment is EphemeralDeploymentEnvironment ephemeralEnvironment)
            {
                environmentIdsToCheckAreScopedToAccount.Add(ephemeralEnvironment.ParentEnvironmentId.ToDeploymentEnvironmentId());
            }

            // An account with no environments applies everywhere. Only space accounts are checked
            // for environment scope, so platform hub accounts pass this step.
            var accountsNotForEnvironment = uniqueAccounts.OfType<SpaceAccount>()
                                                          .Where(a => a.EnvironmentIds.Any())
                                                          .Where(a => !a.EnvironmentIds.Any(e => environmentIdsToCheckAreScopedToAccount.Contains(e)))
                                                          .Select(a => a.Name)
                                                          .OrderBy(name => name)
                                                          .ToArray();

            if (accountsNotForEnvironment.Any())
                throw CreateFailedException(
                                            accountsNotForEnvironment.Length == 1
                                                ? $"The {accountsNotForEnvironment.Single()} account does not belong to the {environment.Name} environment and this project cannot be deployed. Either add the account to the {environment.Name} environment or resolve a different account to use for deploying to the {environment.Name} environment."
                                                : $"The {string.Join(" and ", accountsNotForEnvironment)} accounts do not belong to the {environment.Name} environment. Either add these accounts to the {environment.Name} environment or resolve different accounts to use for deploying to the {environment.Name} environment."
                                           );

            // Tenant applicability is also checked only for space accounts, and it covers
            // untenanted runs as well.
            var accountsNotForTenant = uniqueAccounts.OfType<SpaceAccount>()
                                                     .Where(acc => !TenantedDeployment.AppliesToTenant(acc, tenant, tagTesterFactory))
                                                     .Select(a => a.Name)
                                                     .OrderBy(name => name)
                                                     .ToArray();
            if (accountsNotForTenant.Any())
            {
                // The wording depends on whether the run is untenanted or tenanted, and on whether
                // one account or several failed.
                if (tenant == null)
                    throw CreateFailedException(
                                                accountsNotForTenant.Length == 1
                                                    ? $"The {accountsNotForTenant.Single()} account cannot be used for untenanted deployments of {project.Name}. Either modify the 'Tenanted deployments' configuration of the account or create a new account for untenanted deployments."
                                                    : $"The {string.Join(" and ", accountsNotForTenant)} accounts cannot be used for untenanted deployments of {project.Name}.  Either modify the 'Tenanted deployments' configuration of the accounts or create a new account for untenanted deployments."
                                               );
                else
                    throw CreateFailedException(
                                                accountsNotForTenant.Length == 1
                                                    ? $"{tenant.Name} is not authorized to use the {accountsNotForTenant.Single()} account. Either authorize {tenant.Name} to use the {accountsNotForTenant.Single()} account, or create a new account for {tenant.Name} to use."
                                                    : $"{tenant.Name} is not authorized to use the {string.Join(" and ", accountsNotForTenant)} accounts. Either authorize {tenant.Name} to use these accounts, or create new accounts for {tenant.Name} to use."
                                               );
            }
        }

        /// <summary>
        /// Returns null when the action is not based on a step template. Otherwise it looks for an
        /// ActionTemplate with the id and version, then falls back to an ActionTemplateVersion
        /// whose latest template id and version match. The result may still be null.
        /// </summary>
        private static IActionTemplate LoadActionTemplate(IReadQueryExecutor queryExecutor, DeploymentAction action)
        {
            if (!action.IsBasedOnStepTemplate())
                return null!;
            var actionTemplateId = action.GetActionTemplateId();
            var version = action.GetActionTemplateVersion();

            IActionTemplate? actionTemplate = queryExecutor.Query<ActionTemplate>()
                                                           .Where(x => x.Id == actionTemplateId)
                                                           .Where(x => x.Version == version)
                                                           .FirstOrDefault();

            actionTemplate ??= queryExecutor.Query<ActionTemplateVersion>()
                                            .Where(x => x.LatestActionTemplateId == actionTemplateId)
                                            .Where(x => x.Version == version)
                                            .FirstOrDefault();

            return actionTemplate!;
        }

        /// <summary>
        /// Each reference is looked up as a space account first, then as a platform hub account, by
        /// Id or Name. A space account wins when both match. References with no match are dropped,
        /// so the result can be shorter than the input.
        /// </summary>
        static async Task<IEnumerable<Account>> GetAccountsByIdOrName(string[] accountIdOrName, IReadQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var results = await accountIdOrName
                               .ToAsyncEnumerable()
                               .Select(async (idOrName, ct) =>
                                {
                                    var spaceAccount = await queryExecutor.Query<SpaceAccount>()
                                                                          .Where(a => a.Id == idOrName || a.Name == idOrName)
                                                                          .FirstOrDefaultAsync(ct);
                                    if (spaceAccount != null)
                                        return (Account)spaceAccount;

                                    return await queryExecutor.Query<PlatformHubAccount>()
                                                                        .Where(a => a.Id == idOrName || a.Name == idOrName)
                                                                        .FirstOrDefaultAsync(ct);
                                })
                               .ToArrayAsync(cancellationToken);

            return results.WhereNotNull().ToArray();
        }

        /// <summary>
        /// For each package action, the feed reference of every package is evaluated in that
        /// action's scope. References that evaluate to empty are reported by their raw expression.
        /// The rest must match an existing feed.
        /// </summary>
        private void ValidateFeedsAvailable(IEnumerable<DeploymentAction> relevantActionsForThisDeployment,
                                            VariableCollection variables,
                                            Project project,
                                            DeploymentEnvironmentBase? environment,
                                            IEnumerable<Feed> feeds,
                                            Tenant? tenant,
                                            TCreateInfo createInfo)
        {
            var actionsWithPackages = relevantActionsForThisDeployment.Where(a => a.IsPackageAction());

            var missingFeedVariables = new List<string>();
            var feedIdOrNames = new List<FeedIdOrName>();
            foreach (var action in actionsWithPackages)
            {
                var variablesForThisAction = variables.ToDictionary(GetScopeScenario(action, project, environment, tenant, createInfo), tagTesterFactory);

                // Packages whose feed reference is blank are skipped and never checked.
                foreach (var package in action.Packages.Where(f => !string.IsNullOrWhiteSpace(f.FeedIdOrName?.Value)))
                {
                    var feedIdOrName = variablesForThisAction.Evaluate(package.FeedIdOrName!.Value);
                    // For example, a feed reference "#{FeedName}" that evaluates to an empty value
                    // is reported as the feed variable "#{FeedName}".
                    if (feedIdOrName.IsNullOrEmpty())
                    {
                        missingFeedVariables.Add(package.FeedIdOrName!.Value);
                    }
                    else
                    {
                        feedIdOrNames.Add(feedIdOrName.ToFeedIdOrName());
                    }
                }
            }

            if (missingFeedVariables.Any())
                throw CreateFailedException(missingFeedVariables.Count == 1
                                                ? "The feed variable " + missingFeedVariables.Single() + " referenced by steps in this project has no value."
                                                : "The feed variables " + string.Join(" and ", missingFeedVariables) + " referenced by steps in this project have no value.");

            // Item2 holds the references that match no loaded feed. Every one of them is reported
            // together.
            var missing = FeedIdOrNameFinder.Find(feeds, feedIdOrNames).Item2;
            if (missing.Any())
                throw CreateFailedException(missing.Length == 1
                                                ? "The feed " + missing.Single() + " referenced by steps in this project no longer exists."
                                                : "The " + string.Join(" and ", missing) + " referenced by steps in this project no longer exist.");
        }

        /// <summary>
        /// A helper for subclasses. It checks the tenant's connection to the project first, then to
        /// the project in this environment, so each failure gets its own message. The tenant and
        /// environment must be non-null.
        /// </summary>
        protected void ValidateTenantEnvironmentIsConnected(Tenant? tenant, Project project, DeploymentEnvironmentBase? environment)
        {
            if (!tenant.IsConnected(project.Id.ToProjectId()))
                throw CreateFailedException($"{tenant.Name} is not connected to project {project.Name}. {OctoLink.Create("DeploySimpleMultiTenantProject")}");
            if (!tenant.IsConnected(project.Id.ToProjectId()!, environment.Id.ToDeploymentEnvironmentId()!))
                throw CreateFailedException($"{tenant.Name} is not connected to {environment.Name} for {project.Name}. {OctoLink.Create("DeploySimpleMultiTenantProject")}");
        }

        /// <summary>
        /// Turns target tag ids into tag names. The tag set id is the part before the first '/', so
        /// "TagSets-1/Web" looks in TagSets-1. Tags are matched ignoring case, ids with no match
        /// are skipped, and the names keep the order of the ids.
        /// </summary>
        private async Task<IEnumerable<string>> ResolveTagNamesFromIds(ReferenceCollection<DeploymentTargetTagId> targetTagIds, CancellationToken cancellationToken)
        {
            if (!targetTagIds.Any())
                return Array.Empty<string>();

            // Get the tag sets
            var tagSetIds = targetTagIds.Select(tagId => tagId.Value.Split('/')[0]).Distinct().ToList();
            // Only the tag sets named by the ids are read, through a full-table cache.
            var tagSets = await tagSetDocumentStore
                               .WithFullTableCache("TagSets are cached for performance")
                               .Query()
                               .Where(set => tagSetIds.Contains(set.Id))
                               .ToListAsync(cancellationToken);

            // For each tag, find the tag and get the name
            var names = new List<string>();
            foreach (var tagId in targetTagIds)
            {
                var matchingTag = tagSets.SelectMany(set => set.Tags)
                                         .FirstOrDefault(tag => tag.Id.Equals(tagId.Value, StringComparison.OrdinalIgnoreCase));

                if (matchingTag != null)
                {
                    names.Add(matchingTag.Name);
                }
            }

            return names;
        }

        /// <summary>
        /// An explicit expiry gives the gap from the queue time. For example, queued at 10:00 and
        /// expiring at 10:30 gives 30 minutes. Without one, a queue time at or before now gets
        /// DefaultExpireTime, and a future queue time gets DefaultScheduledExpireTime.
        /// </summary>
        public static TimeSpan GetQueueTimeExpiry(DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry, Octopus.Time.IClock clock)
        {
            if (queueTimeExpiry.HasValue)
                return queueTimeExpiry.Value - queueTime;

            return queueTime <= clock.GetUtcTime() ? ServerTask.DefaultExpireTime : ServerTask.DefaultScheduledExpireTime;
        }

        /// <summary>
        /// The base class sets the returned set's id from the execution, inserts it, and links it
        /// to the execution.
        /// </summary>
        protected abstract VariableSet CreateVariableSet(SpaceId spaceId, TKey ownerId, VariableCollection? variables = null);

        /// <summary>
        /// all the variables that will be serialized and available to the target(s)
        /// </summary>
        protected abstract Task<VariableCollection> CreateManifestVariables(IOctopusQueryExecutor queryExecutor,
                                                                            TExecution execution,
                                                                            User user,
                                                                            TCreateInfo createInfo,
                                                                            TSnapshot snapshot,
                                                                            Project project,
                                                                            IProcess deploymentProcess,
                                                                            DeploymentEnvironmentBase? environment,
                                                                            ServerTask task,
                                                                            ProjectGroup projectGroup,
                                                                            VariableCollection projectVariables,
                                                                            VariableCollection libraryVariables,
                                                                            VariableCollection processTemplateVariables,
                                                                            VariableCollection projectTemplateVariables,
                                                                            VariableCollection projectTemplateParameterValues,
                                                                            TSnapshot previousRelease,
                                                                            TSnapshot previousReleaseForEnvironment,
                                                                            (TSnapshot snapshot, TExecution execution) previousSuccessfulExecutionForEnvironment,
                                                                            Tenant? tenant,
                                                                            Space space,
                                                                            VariableCollection tenantVariables,
                                                                            IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions,
                                                                            ICollection<Certificate> certificates,
                                                                            ICollection<SpaceAccount> accounts,
                                                                            ICollection<PlatformHubAccount> platformHubAccounts,
                                                                            CancellationToken cancellationToken);

        /// <summary>
        /// Its result is passed to machine selection and decides whether finding no targets is
        /// accepted.
        /// </summary>
        protected abstract bool AllowDeploymentsToNoTargets(TSnapshot settings);

        /// <summary>
        /// Every validation failure in this class is built through this method. appendRemedy
        /// defaults to true. The missing tenant variable failure passes false because it already
        /// includes guidance.
        /// </summary>
        protected abstract DomainException CreateFailedException(string message, bool appendRemedy = true);

        /// <summary>
        /// Receives the newest successful task from LastSuccessfulExecutionTaskQuery, which is null
        /// when none exists. The pair it returns goes to CreateManifestVariables.
        /// </summary>
        protected abstract (TSnapshot, TExecution) GetPreviousSuccessfulExecutionForEnvironment(
            IOctopusQueryExecutor queryExecutor,
            ServerTask latestSuccessfulExecutionTask);

        /// <summary>
        /// Called after the identity fields are set and before the insert, so whatever it sets is
        /// stored with the first insert.
        /// </summary>
        protected abstract Task FillOutExecutionProperties(IOctopusQueryExecutor queryExecutor,
                                                           TExecution execution,
                                                           DeploymentEnvironmentBase? environment,
                                                           Tenant? tenant,
                                                           Project project,
                                                           IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions,
                                                           TCreateInfo createInfo,
                                                           CancellationToken cancellationToken);

        /// <summary>
        /// Called after prompted values and target tag variables are applied and before the
        /// variable set is saved. allTargets maps target id to name.
        /// </summary>
        protected abstract Task FillOutExecutionPropertiesWithVariables(IOctopusQueryExecutor queryExecutor,
                                                                        TExecution execution,
                                                                        DeploymentEnvironmentBase? environment,
                                                                        Tenant? tenant,
                                                                        Project project,
                                                                        IDictionary<string, string> allTargets,
                                                                        VariableCollection variables,
                                                                        TSnapshot snapshot,
                                                                        CancellationToken token);

        /// <summary>
        /// Runs before any field of the execution is changed.
        /// </summary>
        protected abstract void ValidateUsername(Octopus.Data.Model.User.IUser user);

        /// <summary>
        /// Runs after the execution is inserted and after the freeze check. It receives the static
        /// environments visible to the caller.
        /// </summary>
        protected abstract Task ValidateCanDeployToEnvironment(IOctopusQueryExecutor queryExecutor,
                                                               List<StaticDeploymentEnvironment> environments,
                                                               Tenant? tenant,
                                                               DeploymentEnvironmentBase? environment,
                                                               TCreateInfo createInfo,
                                                               CancellationToken cancellationToken);

        /// <summary>
        /// The policy it returns is converted and stored as the execution's retention period.
        /// </summary>
        protected abstract Task<TentacleRetentionPolicy> GetRetentionPeriod(DeploymentEnvironmentBase environment,
                                                                            List<StaticDeploymentEnvironment> environments,
                                                                            TCreateInfo createInfo,
                                                                            CancellationToken cancellationToken);

        /// <summary>
        /// The returned task is added with all permissions. Its id is then set on the execution,
        /// and its concurrency tag may be changed afterwards.
        /// </summary>
        protected abstract ValueTask<ServerTask> CreateServerTask(TExecution execution,
                                                                  DateTimeOffset queueTime,
                                                                  DateTimeOffset? queueTimeExpiry,
                                                                  Tenant? tenant,
                                                                  Project project,
                                                                  TSnapshot snapshot,
                                                                  DeploymentEnvironmentBase? environment,
                                                                  TCreateInfo createInfo,
                                                                  CancellationToken cancellationToken);

        /// <summary>
        /// This result and the next one are used only as inputs to CreateManifestVariables.
        /// </summary>
        protected abstract TSnapshot GetPreviousRelease(IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, TSnapshot release, Project project);

        protected abstract TSnapshot GetPreviousReleaseForEnvironment(IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, Project project, DeploymentEnvironmentBase? environment, TSnapshot release);

        /// <summary>
        /// Called last, after the variable set is saved and every check has passed.
        /// </summary>
        protected abstract Task CreateExecutionQueuedEvent(IOctopusQueryExecutor queryExecutor,
                                                           IRawEventStore eventStore,
                                                           Project project,
                                                           TSnapshot runbookSnapshot,
                                                           TExecution runbookRun,
                                                           DeploymentEnvironmentBase? environment,
                                                           Tenant? tenant,
                                                           bool isScheduledDeployment,
                                                           DateTimeOffset queueTime,
                                                           TCreateInfo createInfo,
                                                           CancellationToken cancellationToken);

        /// <summary>
        /// Receives a read-only view of the manifest variables before prompted values are applied.
        /// CreateExecution passes createInfo as both createInfo and info.
        /// </summary>
        protected abstract void ValidateDeploymentProcessActions(Project project,
                                                                 DeploymentEnvironmentBase? environment,
                                                                 Tenant? tenant,
                                                                 ITenantTagTester tenantTagTester,
                                                                 BaseTagTesterFactory tagTesterFactory,
                                                                 TCreateInfo createInfo,
                                                                 ReadOnlyVariableCollection variables,
                                                                 ReferenceCollection skipActions,
                                                                 TCreateInfo info);

        /// <summary>
        /// Decides for each enabled action whether it belongs in this execution. CreateExecution
        /// passes the execution's skip list as an array, or null when the list is null.
        /// </summary>
        protected abstract bool AppliesToScenario(DeploymentAction action,
                                                  DeploymentEnvironmentBase? environment,
                                                  ITenantTagTester tenantTagTester,
                                                  BaseTagTesterFactory tagTesterFactory,
                                                  TCreateInfo createInfo,
                                                  ReadOnlyVariableCollection variables,
                                                  string[]? skipped = null);

        /// <summary>
        /// Called early, after the tenant and project disabled checks and before the username check
        /// and the tenant variable load.
        /// </summary>
        protected abstract void ValidateTenantConnection(Tenant? tenant, Project project, DeploymentEnvironmentBase? environment, TCreateInfo createInfo);

        /// <summary>
        /// The request details that CreateExecution reads in addition to its own parameters.
        /// </summary>
        public interface ICreateExecutionInfo
        {
            /// <summary>
            /// The source of the project, space, variable set snapshot and template version ids.
            /// </summary>
            TSnapshot Snapshot { get; }
            /// <summary>
            /// Gives the actions and target roles. Its owner id becomes the Process scope for
            /// variables.
            /// </summary>
            IProcess Process { get; }
            /// <summary>
            /// When null, no Channel scope is set, and expansion receives no channel.
            /// </summary>
            Channel? ChannelMaybe { get; }
        }
    }
}
