/*
 * Creates deployments and deployment previews for a release by plugging deployment-specific rules
 * into the shared ExecutionFactory pipeline. CreateDeployment and CreateChildDeployment load the
 * release, its channel and its snapshotted deployment process. They bundle these with the caller's
 * lifecycle and summary services into a CreateDeploymentInfo and pass it to the base
 * CreateExecution, which calls back into the overrides here for lifecycle checks, retention,
 * tenant checks, server task creation, the queued event and manifest variables.
 * CreateDeploymentPreviews loads the shared data once, groups the requests by environment and
 * builds one preview per requested environment and tenant pair, listing the steps that would run
 * and the targets they would hit. An ephemeral environment is scoped through its parent
 * environment for variables and targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Retention;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using static Octopus.Core.Resources.BuiltInTasks;
using Octopus.Core.WebPortal;
using Octopus.Data.Model.User;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Diagnostics;
using Serilog;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Variables;
using Octopus.Time;
using Octopus.Core;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Validators;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Links;
using Octopus.Core.BuildInformation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using Octopus.Core.Model;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    /// <summary>
    /// Deployment flavour of the generic execution factory: the type arguments bind the execution
    /// to Deployment and DeploymentId, use a Release as the snapshot, and carry a
    /// CreateDeploymentInfo into every override the base class calls.
    /// </summary>
    public class DeploymentFactory : ExecutionFactory<Deployment, DeploymentId, Release, DeploymentFactory.CreateDeploymentInfo>,
        IDeploymentFactory
    {
        readonly IClock clock;
        readonly IDeploymentManifestFactory manifestFactory;
        readonly IExpandVariableService expandVariableService;
        readonly IDeploymentWorkItemCalculator deploymentWorkItemCalculator;
        readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;
        readonly IServerTaskFactory serverTaskFactory;
        readonly IVariableTypeRegistry variableTypeRegistry;
        readonly TagTesterFactory tagTesterFactory;
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        /// <summary>
        /// Holds the process store picked out of the keyed index in the constructor; process
        /// snapshots referenced by a release are read through it, so previews and deployments use
        /// the process as frozen in the release rather than the project's live process.
        /// </summary>
        readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
        readonly IDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IExecutionWeightCalculator executionWeightCalculator;
        readonly IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore;
        /// <summary>
        /// Decides in GetRetentionPeriod whether a lifecycle phase left on the default tentacle
        /// retention policy resolves to the space-wide default or to keeping everything forever.
        /// </summary>
        readonly CentralizedRetentionLifecycleFeatureToggle centralizedRetentionLifecycleFeatureToggle;
        /// <summary>
        /// Read only when the feature toggle is on; GetRetentionPeriod calls Single() on its query,
        /// so that query must return exactly one policy document or the call throws.
        /// </summary>
        readonly IReadOnlyDocumentStore<SpaceDefaultLifecycleTentacleRetentionPolicy, string> defaultTentacleRetentionPolicyDocumentStore;
        /// <summary>
        /// Read for the singleton features configuration, whose default PowerShell edition is fed
        /// into the manifest variables of a new deployment.
        /// </summary>
        readonly IDocumentStore<FeaturesConfiguration, string> featuresConfigurationDocumentStore;

        /// <summary>
        /// Most dependencies are forwarded straight to the base ExecutionFactory; only those the
        /// overrides and preview code in this class use are also kept as fields.
        /// </summary>
        public DeploymentFactory(
            IClock clock,
            IDeploymentManifestFactory manifestFactory,
            IExpandVariableService expandVariableService,
            IDeploymentWorkItemCalculator deploymentWorkItemCalculator,
            IRawEventStore eventStore,
            INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore,
            IServerTaskFactory serverTaskFactory,
            IControlTypeRegistry controlTypeRegistry,
            IVariableTypeRegistry variableTypeRegistry,
            TagTesterFactory tagTesterFactory,
            ICertificatesApplyToTenantValidator certificatesApplyToTenantValidator,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
            IDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IReadOnlyDocumentStore<Octopus.Core.Model.TagSets.TagSet, string> tagSetDocumentStore,
            MachinesToDeployToFilterAndValidator machinesToDeployToFilterAndValidator,
            IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore,
            IDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezeDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IEndpointService endpointService,
            IFrozenDeploymentEnvironmentValidator frozenDeploymentEnvironmentValidator,
            IExecutionWeightCalculator executionWeightCalculator,
            CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle,
            IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore,
            IReadOnlyDocumentStore<SpaceDefaultLifecycleTentacleRetentionPolicy, string> defaultTentacleRetentionPolicyDocumentStore,
            CentralizedRetentionLifecycleFeatureToggle centralizedRetentionLifecycleFeatureToggle,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
            IDocumentStore<FeaturesConfiguration, string> featuresConfigurationDocumentStore) : base(expandVariableService,
            eventStore, controlTypeRegistry,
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
            this.manifestFactory = manifestFactory;
            this.expandVariableService = expandVariableService;
            this.deploymentWorkItemCalculator = deploymentWorkItemCalculator;
            this.nodeWebPortalConfigurationStore = nodeWebPortalConfigurationStore;
            this.serverTaskFactory = serverTaskFactory;
            this.variableTypeRegistry = variableTypeRegistry;
            this.tagTesterFactory = tagTesterFactory;
            this.projectDocumentStore = projectDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            // The keyed Autofac index is resolved once here with the "Database" key, so every
            // later process lookup goes to that one registration.
            this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"];
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.executionWeightCalculator = executionWeightCalculator;
            this.platformHubAccountDocumentStore = platformHubAccountDocumentStore;
            this.defaultTentacleRetentionPolicyDocumentStore = defaultTentacleRetentionPolicyDocumentStore;
            this.centralizedRetentionLifecycleFeatureToggle = centralizedRetentionLifecycleFeatureToggle;
            this.featuresConfigurationDocumentStore = featuresConfigurationDocumentStore;
        }

        /// <summary>
        /// Gives the base pipeline a DeploymentVariables set, so the variable snapshot it stores is
        /// owned by the deployment id being created.
        /// </summary>
        protected override VariableSet CreateVariableSet(SpaceId spaceId, DeploymentId ownerId, VariableCollection variables = null)
        {
            return new DeploymentVariables(spaceId, ownerId, variables);
        }

        /// <summary>
        /// Starts a deployment as a child of another server task. The parent task id string doubles
        /// as the batch id, and the parent id is also passed on so CreateServerTask records the
        /// parent and weighs the task as a child.
        /// </summary>
        public async Task CreateChildDeployment(ServerTaskId parentServerTaskId, IOctopusQueryExecutor queryExecutor, Deployment deployment, User user, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, ILifecycleService lifecycleService, IDeploymentSummaryService deploymentSummaryService, IEnumerable<VariableDeclaration> additionalVariables,
            IPromptedVariableValueProvider promptedVariableValueProvider, bool isScheduledDeployment, ExternalServerTaskId externalId, CancellationToken cancellationToken)
        {
            await InnerCreateDeployment(queryExecutor, deployment, user, queueTime, queueTimeExpiry, lifecycleProgressionEvaluator,
                lifecycleService, deploymentSummaryService, additionalVariables, promptedVariableValueProvider, isScheduledDeployment, parentServerTaskId.Value, cancellationToken, parentServerTaskId, externalId);
        }

        /// <summary>
        /// Starts a top-level deployment: no parent task or external id is set, and the batch id
        /// comes from the caller unchanged.
        /// </summary>
        public async Task CreateDeployment(IOctopusQueryExecutor queryExecutor, Deployment deployment, User user, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, ILifecycleService lifecycleService, IDeploymentSummaryService deploymentSummaryService, IEnumerable<VariableDeclaration> additionalVariables,
            IPromptedVariableValueProvider promptedVariableValueProvider, bool isScheduledDeployment, string batchId, CancellationToken cancellationToken)
        {
            await InnerCreateDeployment(queryExecutor, deployment, user, queueTime, queueTimeExpiry, lifecycleProgressionEvaluator,
                lifecycleService, deploymentSummaryService, additionalVariables, promptedVariableValueProvider, isScheduledDeployment, batchId, cancellationToken);
        }

        /// <summary>
        /// Wraps a single environment and tenant pair as a one-element request list; one request
        /// forms one group with one tenant id, so the result array has exactly one preview and
        /// index 0 is it.
        /// </summary>
        public async Task<DeploymentPreviewResource> CreateDeploymentPreview(
            IOctopusQueryExecutor queryExecutor,
            ReleaseId releaseId,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            bool includeDisabledSteps,
            IOctopusPrincipal user,
            CancellationToken cancellationToken)
        {
            return (await CreateDeploymentPreviews(queryExecutor, releaseId, new[] {new DeploymentPreviewRequest { EnvironmentId = environmentId, TenantId = tenantId }}, includeDisabledSteps, user, cancellationToken))[0];
        }

        /// <summary>
        /// Builds previews for many environment and tenant pairs of one release. The release,
        /// project, process, variables, environments, tenants and targets are loaded once here and
        /// shared by every pair, rather than reloaded per preview.
        /// </summary>
        public async Task<DeploymentPreviewResource[]> CreateDeploymentPreviews(
            IOctopusQueryExecutor queryExecutor,
            ReleaseId releaseId,
            IEnumerable<DeploymentPreviewRequest> previewRequests,
            bool includeDisabledSteps,
            IOctopusPrincipal user,
            CancellationToken cancellationToken)
        {
            // The release is read with the caller's own query context, so a caller who cannot see
            // it fails here; most later lookups switch to an all-permissions executor.
            var release = await releaseDocumentStore.WithQueryContext(queryExecutor.QueryContext).GetAsync(releaseId, cancellationToken);
            var asUserWithAllPermissions = queryExecutor.AsUserWithAllPermissions();

            // Materialised once because the requests are enumerated several times below: for
            // environment ids, for tenant ids and for the final grouping.
            previewRequests = previewRequests.ToList();

            var project = await projectDocumentStore.WithQueryContext(queryExecutor.QueryContext).GetAsync(release.ProjectId.Value, cancellationToken);
            // A disabled project stops the whole preview before any more data is loaded; the true
            // flag asks the exception to append its remedy text.
            if (project.IsDisabled)
                throw new DeploymentCreationFailedException($"{project.Name} is disabled, so it cannot be deployed. Please modify the project settings to re-enable the project and try again.", true);

            var deploymentProcess = await snapshotDeploymentProcessDocumentStore.WithQueryContext(queryExecutor.QueryContext).GetAsync(release.ProjectDeploymentProcessSnapshotId, cancellationToken);
            // GetOrNullAsync is used for the channel, so a missing channel reaches the preview
            // code as null instead of throwing here.
            var channel = await channelDocumentStore.WithQueryContext(asUserWithAllPermissions.QueryContext).GetOrNullAsync(release.ChannelId.Value, cancellationToken);
            var projectGroup = await projectGroupDocumentStore.WithQueryContext(asUserWithAllPermissions.QueryContext).GetAsync(project.ProjectGroupId, cancellationToken);
            var space = asUserWithAllPermissions.LoadRequired<Space>(release.SpaceId.Value);
            // A preview has no extra or prompted values yet, so an empty declaration list is
            // passed where a real deployment would pass the caller's additional variables.
            var projectVariables = GetProjectVariables(asUserWithAllPermissions, release, project, new List<VariableDeclaration>());
            var libraryVariables = GetLibraryVariables(asUserWithAllPermissions, release, project);
            var processTemplateVariables = GetProcessTemplateVariables(asUserWithAllPermissions, release);
            var projectTemplateVariables = await GetProjectTemplateVariables(release, cancellationToken);
            var projectTemplateParameterValues = await GetProjectTemplateParameterValues(release, cancellationToken);
            // Loads the release's own snapshot of project variables; PromptedValue reads its
            // prompted declarations per environment below.
            var releaseVariables = await variableSetDocumentStore.WithQueryContext(asUserWithAllPermissions.QueryContext).GetAsync(new VariableSetDatabaseId(release.ProjectVariableSetSnapshotId), cancellationToken);

            // The set removes duplicates when several tenants are requested for the same
            // environment, so each environment is fetched once.
            var requestedEnvironmentIds = previewRequests.Select(p => p.EnvironmentId).ToHashSet();
            // Keyed by the environment's string id; CreatePreviewForEnvironment later indexes this
            // dictionary with each group's environment id.
            var environments = deploymentEnvironmentDocumentStore.WithQueryContext(queryExecutor.QueryContext).TryGetMany(requestedEnvironmentIds.Select(id => id.Value).AsReadOnly())
                .ToDictionary(env => env.Id);
            // An ephemeral environment is scoped through its parent, so the distinct parent ids
            // are collected to load those environments too.
            var parentEnvironmentIds = environments.Values.OfType<EphemeralDeploymentEnvironment>().Select(x => x.ParentEnvironmentId).Distinct();
            var parentEnvironments = deploymentEnvironmentDocumentStore.WithQueryContext(queryExecutor.QueryContext).TryGetMany(parentEnvironmentIds.AsReadOnly())
                .ToDictionary(x => x.Id);
            // Widens the environment set with the parents so the target query also picks up
            // targets that sit only in a parent. For example, a request for ephemeral E whose
            // parent is P yields the set {E, P}.
            var requestedEnvironmentIdsWithParentIds = requestedEnvironmentIds.Union(parentEnvironments.Keys.Select(id => id.ToDeploymentEnvironmentId())).ToHashSet();

            // Blank or null tenant ids are dropped here; untenanted requests keep a null tenant id
            // through the grouping and get a null Tenant later.
            var requestedTenantIds = previewRequests.Select(p => p.TenantId?.Value).Where(id => !string.IsNullOrEmpty(id)).ToHashSet();
            // Only enabled tenants are loaded. A requested tenant that is disabled or not found is
            // later passed on as a null Tenant while its id is still passed through.
            var tenants = tenantDocumentStore.WithQueryContext(asUserWithAllPermissions.QueryContext).Query()
                    .Where(tenant => tenant.IsDisabled == false)
                    .AsNoTracking()
                    .Where(tenant => requestedTenantIds.Contains(tenant.Id))
                .ToDictionary(t => t.Id.ToTenantId());
            // Enabled targets are read first, then filtered in memory to those in any requested or
            // parent environment. They are then flattened into a lookup from each of a target's
            // environment ids to the target. For example, target T in environments A and B, with
            // only A requested, is kept and appears under both A and B; a lookup key with no
            // targets yields an empty sequence.
            var deploymentTargets = deploymentTargetDocumentStore.ApplyChecksToResultsOnly()
                    .Query()
                    .Where(target => target.IsDisabled == false)
                    .ToArray()
                .Where(target => target.EnvironmentIds.Any(envId => requestedEnvironmentIdsWithParentIds.Contains(envId)))
                .ToArray()
                .SelectMany(target => target.EnvironmentIds.Select(envId => (envId, target)))
                .ToLookup(env => env.envId, env => env.target);
            // Every release of the project is loaded once and reused by each preview's
            // release-notes calculation.
            var releasesForProject = queryExecutor.AsUserWithAllPermissions().Query<Release>().Where(r => r.ProjectId == release.ProjectId).ToArray();
            
            // Static so it captures nothing; every shared value is passed in explicitly. One call
            // handles one environment group, whose keys are the tenant ids requested for that
            // environment.
            static async ValueTask<IAsyncEnumerable<DeploymentPreviewResource>> CreatePreviewForEnvironment(
                DeploymentFactory deploymentFactory,
                IOctopusQueryExecutor queryExecutor,
                bool includeDisabledSteps,
                IOctopusPrincipal user,
                Release release,
                Release[] releasesForProject,
                Project project,
                DeploymentProcess deploymentProcess,
                IOctopusQueryExecutor asUserWithAllPermissions,
                Channel channel,
                ProjectGroup projectGroup,
                Space space,
                VariableCollection projectVariables,
                VariableCollection libraryVariables,
                VariableCollection processTemplateVariables,
                VariableCollection projectTemplateVariables,
                VariableCollection projectTemplateParameterValues,
                VariableSet releaseVariables,
                Dictionary<string, DeploymentEnvironmentBase> environments,
                Dictionary<string, DeploymentEnvironmentBase> parentEnvironments,
                Dictionary<TenantId, Tenant> tenants,
                ILookup<DeploymentEnvironmentId, DeploymentTarget> deploymentTargets,
                IGrouping<DeploymentEnvironmentId, TenantId> group)
            {
                // Completes synchronously; the per-tenant preview work is deferred into the async
                // sequence returned below.
                await Task.CompletedTask;
                var environmentId = group.Key;
                // The requested environment, which may be ephemeral; only its scoping environment
                // is passed to the preview builder.
                var environment = environments[environmentId.Value];
                // For an ephemeral environment, the parent is used for variable scoping, prompted
                // variables and target lookup; any other environment scopes itself.
                var scopingEnvironment = environment is EphemeralDeploymentEnvironment e ? parentEnvironments.GetValueOrDefault(e.ParentEnvironmentId) : environment;
                // Prompted declarations depend on the environment, not the tenant, so they are
                // worked out once per group and shared by every tenant's preview.
                var promptVariables = PromptedValue.GetPromptedDeclarations(deploymentProcess, scopingEnvironment, releaseVariables.Variables, libraryVariables.AsReadOnly(),
                    deploymentFactory.tagTesterFactory, release);
                // Starts from the targets of the scoping environment, which for an ephemeral
                // environment are the parent's targets.
                var deploymentTargetsInEnvironment = deploymentTargets[scopingEnvironment.Id.ToDeploymentEnvironmentId()].ToList();
                if (environment is EphemeralDeploymentEnvironment x)
                {
                    // Targets attached directly to the ephemeral environment are looked up by its
                    // own id; the merge below adds only those whose id is not already in the
                    // parent's list, so no target is listed twice.
                    var validDeploymentTargetsInEnvironment = deploymentTargets[x.Id.ToDeploymentEnvironmentId()].ToList();
                    // This ensures that validation based on deployment target applicability doesn't result in the deployment not creating
                    // because the unit count of an ephemeral deployment environment is 0; i.e. it initially has no deployment targets
                    deploymentTargetsInEnvironment.AddRange(validDeploymentTargetsInEnvironment.Where(x => deploymentTargetsInEnvironment.All(t => t.Id != x.Id)));
                }

                // Yields one preview per tenant id in the group. The requested environment id is
                // kept for the changes template, but scopingEnvironment is passed as the
                // environment, which keeps ephemeral environments out of the preview builder that
                // rejects them.
                return group.ToAsyncEnumerable().Select(async (TenantId tenantId, CancellationToken ct) => await deploymentFactory.CreateDeploymentPreviewWithEnvironmentAndTenant(
                    queryExecutor,
                    environmentId,
                    tenantId,
                    tenantId != null && tenants.TryGetValue(tenantId, out var t) ? t : null,
                    includeDisabledSteps,
                    user,
                    release,
                    releasesForProject,
                    project,
                    deploymentProcess,
                    asUserWithAllPermissions,
                    channel,
                    projectGroup,
                    space,
                    projectVariables,
                    libraryVariables,
                    processTemplateVariables,
                    projectTemplateVariables,
                    projectTemplateParameterValues,
                    scopingEnvironment,
                    promptVariables,
                    deploymentTargetsInEnvironment,
                    ct));
            }

            // Requests are grouped by environment with their tenant ids as values, and the
            // per-group sequences are flattened into one array. Groups come out in order of first
            // appearance, so requests (E1,T1), (E2,none), (E1,T2) give previews in the order
            // E1/T1, E1/T2, E2/none.
            return await previewRequests.GroupBy(
                    preview => preview.EnvironmentId,
                    preview => preview.TenantId)
                .ToAsyncEnumerable()
                .Select(async (IGrouping<DeploymentEnvironmentId, TenantId> group, CancellationToken _) => await CreatePreviewForEnvironment(
                    this,
                    queryExecutor,
                    includeDisabledSteps,
                    user,
                    release,
                    releasesForProject,
                    project,
                    deploymentProcess,
                    asUserWithAllPermissions,
                    channel,
                    projectGroup,
                    space,
                    projectVariables,
                    libraryVariables,
                    processTemplateVariables,
                    projectTemplateVariables,
                    projectTemplateParameterValues,
                    releaseVariables,
                    environments,
                    parentEnvironments,
                    tenants,
                    deploymentTargets,
                    group)).SelectMany(previews => previews)
                .ToArrayAsync(cancellationToken);
        }

        /// <summary>
        /// Shared path for top-level and child deployments: loads what CreateDeploymentInfo needs,
        /// then hands control to the base pipeline.
        /// </summary>
        private async Task InnerCreateDeployment(IOctopusQueryExecutor queryExecutor, Deployment deployment, User user, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, ILifecycleService lifecycleService, IDeploymentSummaryService deploymentSummaryService, IEnumerable<VariableDeclaration> additionalVariables,
            IPromptedVariableValueProvider promptedVariableValueProvider, bool isScheduledDeployment, string batchId, CancellationToken cancellationToken, ServerTaskId parentServerTaskId = null, ExternalServerTaskId externalId = null)
        {
            // The release is read under the caller's query context; the channel and process that
            // follow are read with all permissions, so only access to the release itself is
            // checked against the caller.
            var release = await releaseDocumentStore.WithQueryContext(queryExecutor.QueryContext).GetAsync(deployment.ReleaseId, cancellationToken);
            var asUserWithAllPermissions = queryExecutor.AsUserWithAllPermissions();
            var channel = await channelDocumentStore.WithQueryContext(asUserWithAllPermissions.QueryContext).GetAsync(release.ChannelId.Value, cancellationToken);
            var deploymentProcess = await snapshotDeploymentProcessDocumentStore.WithQueryContext(asUserWithAllPermissions.QueryContext).GetAsync(release.ProjectDeploymentProcessSnapshotId, cancellationToken);

            // Bundles the release snapshot, its channel and process, the caller-supplied lifecycle
            // services and the task linkage ids; every override below reads its inputs from this
            // object.
            var info = new CreateDeploymentInfo(release, channel, deploymentProcess, lifecycleService, lifecycleProgressionEvaluator, deploymentSummaryService, parentServerTaskId, externalId, batchId);
            // The base CreateExecution drives the rest: it calls back into the validation,
            // retention, server task, event and manifest overrides in this class.
            await CreateExecution(queryExecutor, deployment, user, queueTime, queueTimeExpiry, additionalVariables, promptedVariableValueProvider, isScheduledDeployment, info, cancellationToken);
        }

        /// <summary>
        /// Builds the preview for one environment and tenant pair from data already loaded by
        /// CreateDeploymentPreviews; it reloads none of the shared documents.
        /// </summary>
        private async Task<DeploymentPreviewResource> CreateDeploymentPreviewWithEnvironmentAndTenant(IOctopusQueryExecutor queryExecutor, DeploymentEnvironmentId environmentId, TenantId tenantId, Tenant tenant, bool includeDisabledSteps, IOctopusPrincipal user, Release release, Release[] releasesForProject, Project project, DeploymentProcess deploymentProcess, IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, Channel channel,
            ProjectGroup projectGroup, Space space, VariableCollection projectVariables, VariableCollection libraryVariables, VariableCollection processTemplateVariables, VariableCollection projectTemplateVariables, VariableCollection projectTemplateParameterValues, DeploymentEnvironmentBase environment, List<VariableDeclaration> promptVariables, List<DeploymentTarget> deploymentTargetsInEnvironment, CancellationToken cancellationToken)
        {
            // Callers must pass the scoping environment, the parent of any ephemeral one, since
            // variable and step scoping here is only defined for static and parent environments.
            if (environment is EphemeralDeploymentEnvironment)
            {
                throw new ArgumentException("Environment must be either a StaticDeploymentEnvironment or ParentDeploymentEnvironment.");
            }

            // Tenant variables are loaded and validated for this tenant, project and environment,
            // and the tenant may be null for an untenanted preview.
            var tenantVariables = await GetAndValidateTenantVariables(queryExecutorAsUserWithAllPermissions, tenant, project, environment, cancellationToken);
            // The tenant tag tester decides which steps and targets apply to this tenant's tags in
            // the filters below.
            var tenantTagTester = tagTesterFactory.TenantTagTesterFor(TenantMapper.Map(tenant));
            // Certificate references in the variables are resolved and checked. A failure becomes
            // a DeploymentCreationFailedException with its remedy text appended, because
            // appendRemedy defaults to true.
            var certificates = expandVariableService.LoadAndValidateExpandVariable<Certificate>(
                "certificate",
                "certificates",
                new List<VariableType> {VariableType.Certificate},
                queryExecutorAsUserWithAllPermissions,
                projectVariables,
                libraryVariables,
                tenantVariables,
                null,
                project,
                deploymentProcess,
                environment,
                channel,
                tenant,
                tenantTagTester,
                error => CreateFailedException(error));
                
            // Account references are resolved for every variable type the registry maps to account
            // documents. Unlike certificates, failures here are raised without the remedy text.
            var accounts = expandVariableService.LoadAndValidateExpandVariable<SpaceAccount>(
                "account",
                "accounts",
                variableTypeRegistry.GetVariableTypesForDocument(DocumentType.Account).ToList(),
                queryExecutorAsUserWithAllPermissions,
                projectVariables,
                libraryVariables,
                tenantVariables,
                null,
                project,
                deploymentProcess,
                environment,
                channel,
                tenant,
                tenantTagTester,
                error => CreateFailedException(error, false));
            
            // Platform Hub accounts come only from the process template and project template
            // variables and their parameter values, not from project or library variables.
            var platformHubAccounts = await expandVariableService.LoadPlatformHubAccounts(
                environment,
                processTemplateVariables,
                projectTemplateVariables,
                projectTemplateParameterValues,
                variableTypeRegistry.GetVariableTypesForDocument(DocumentType.Account).ToList(),
                platformHubAccountDocumentStore,
                cancellationToken);

            // Release notes are calculated only for a static environment; any other environment
            // type gets an empty change list.
            var releaseChanges = environment is StaticDeploymentEnvironment ? await deploymentWorkItemCalculator.GetDeploymentReleaseNotes(queryExecutor, release, releasesForProject, environment, tenant, project.DiscreteChannelRelease, cancellationToken) : new List<ReleaseChanges>();

            // Builds the same kind of variable collection a real deployment would get, so step
            // conditions and target roles below resolve as they would at deploy time.
            var variables = await manifestFactory.CollectForDeploymentPreview(Deployment.GetUseGuidedFailureMode(release.DeploymentSettings, environment),releaseChanges, space, project, deploymentProcess, environment, release, channel, tenant, projectGroup, user, projectVariables, libraryVariables, processTemplateVariables, projectTemplateVariables, projectTemplateParameterValues, canonicalTagNameMapper, tenantVariables, new ActionTemplateVersionFinder(queryExecutorAsUserWithAllPermissions), certificates, accounts, platformHubAccounts, cancellationToken);

            (DeploymentAction action, ReferenceCollection targetRoles) CalculateNumberOfMatchedMachines(DeploymentAction action)
                => (action, deploymentProcess.GetTargetRoles(action.Id, new ReadOnlyVariableCollection(variables), this.tagTesterFactory));
            
            // Each resolved action is kept when it is enabled, or when disabled steps are
            // requested, and when it applies to this environment, channel, tenant tags and
            // variables. Its target roles are then resolved against those variables.
            var tentacleSteps = (from action in deploymentProcess.GetAllResolvedActions()
                    where includeDisabledSteps || !action.IsDisabled
                    where action.AppliesToScenarioForDeployments(environment, channel, tenantTagTester, tagTesterFactory, new ReadOnlyVariableCollection(variables))
                    select CalculateNumberOfMatchedMachines(action))
                .Select(a =>
                {
                    // A target is matched when it has one of the action's roles and fits the
                    // tenant; with no tenant the tenant array is empty.
                    var targetsForAction = deploymentTargetsInEnvironment.Where(m => m.AppliesToScenario(a.targetRoles, new[] { tenant }.WhereNotNull().ToArray(), tagTesterFactory)).ToArray();

                    return (a.action, targets: targetsForAction, a.targetRoles);
                })
                .Select(a =>
                {
                    // Matched targets that are unhealthy are listed separately, but they stay in
                    // the step's machine list too.
                    var unavailableTargets = a.targets.Where(IsUnavailable).ToArray();

                    return (a.action, a.targets, unavailableTargets, a.targetRoles);
                })
                .Select(a => new DeploymentTemplateStep
                {
                    ActionId = a.action.Id,
                    ActionName = a.action.Name,
                    ActionNumber = deploymentProcess.GetResolvedActionNumber(a.action),
                    IsDisabled = a.action.IsDisabled,
                    MachineNames = a.targets.Select(t => t.Name).OrderBy(t => t).ToArray(), // Note: kept here for backwards compatibility, Machines supersedes this
                    Machines = a.targets.Select(t => new MachineDeploymentPreview
                    {
                        Id = t.Id,
                        Name = t.Name,
                        HasLatestCalamari = t.HasLatestCalamari,
                        HealthStatus = t.Health?.Status
                    }).OrderBy(t => t.Name).ToArray(),
                    UnavailableMachines = a.unavailableTargets.Select(t => new ReferenceDataItem(t.Id, t.Name)).OrderBy(t => t.Name).ToArray(),
                    Roles = a.targetRoles.ToArray(),
                    HasNoApplicableMachines = a.targetRoles.Count > 0 && a.targets.Length == 0,
                    CanBeSkipped = a.action.CanBeSkipped()
                })
                .ToList();
            // Maps target id to name across all preview steps; the deployment changes template
            // receives this as the set of targets.
            var targetIdsAndNames = tentacleSteps.SelectMany(s => s.Machines).Distinct().ToDictionary(k => k.Id, m => m.Name);
            // The guided-failure default is computed from the release's deployment settings for
            // this environment, the same call used when building the variables above.
            return new DeploymentPreviewResource
            {
                UseGuidedFailureModeByDefault = Deployment.GetUseGuidedFailureMode(release.DeploymentSettings, environment),
                Changes = releaseChanges.Select(r => r.ToReleaseChangesResource()).ToList(),
                ChangesMarkdown = deploymentWorkItemCalculator.ExpandDeploymentChangesTemplate(project, release.DeploymentSettings.DeploymentChangesTemplate, environmentId, tenantId, targetIdsAndNames, variables, channel),
                Form = new Form(promptVariables.Select(v => new FormElement(v.Id, new VariableValue(v.Name, string.IsNullOrWhiteSpace(v.Prompt.Label) ? v.Name : v.Prompt.Label, v.Prompt.Description, v.Prompt.Required, GetPromptedVariableDisplaySettings(v)), v.Prompt.Required)), promptVariables.ToDictionary(p => p.Id, GetPromptedVariableDefaultValue)),
                StepsToExecute = tentacleSteps
            };
        }

        /// <summary>
        /// A target counts as unavailable only when its health status is Unavailable and it is not
        /// an in-process target. A target with no health record is never counted unavailable.
        /// </summary>
        bool IsUnavailable(DeploymentTarget deploymentTarget)
        {
            return deploymentTarget.Health?.Status == MachineStatus.Unavailable && !deploymentTarget.IsInProcess;
        }

        /// <summary>
        /// Gives the initial form value for a prompted variable. Sensitive variables never expose
        /// their value and get null.
        /// </summary>
        static string GetPromptedVariableDefaultValue(VariableDeclaration promptedVariable)
        {
            if (promptedVariable.IsSensitive) return null;

            var props = promptedVariable.Prompt.DisplaySettings;
            // For a checkbox control, a blank value becomes "False" so the checkbox always starts
            // with a boolean. For example, a value of "" returns "False" and a value of "True"
            // returns "True".
            if (props.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey) && props[ControlTypeDisplayExtensionMethods.DisplaySettingsKey] == ControlType.Checkbox.Value)
            {
                if (string.IsNullOrWhiteSpace(promptedVariable.Value))
                    return bool.FalseString;

                return promptedVariable.Value;
            }

            return promptedVariable.Value;
        }

        /// <summary>
        /// Display settings for a prompted variable's form element. A sensitive variable has its
        /// configured control replaced by the Sensitive control type, whatever was configured.
        /// </summary>
        private static IDictionary<string, string> GetPromptedVariableDisplaySettings(VariableDeclaration promptedVariable)
        {
            if (!promptedVariable.IsSensitive)
                return promptedVariable.Prompt.DisplaySettings;

            var displaySettings = ControlTypeDisplayExtensionMethods.CreateDisplaySettings(ControlType.Sensitive);
            return displaySettings;
        }

        /// <summary>
        /// Enforces lifecycle rules for the target environment. Ephemeral environments are checked
        /// against their ephemeral lifecycle and parent, and all other environments against
        /// lifecycle progression, for the tenant when one is given.
        /// </summary>
        protected override async Task ValidateCanDeployToEnvironment(IOctopusQueryExecutor queryExecutor, List<StaticDeploymentEnvironment> environments, Tenant tenant, DeploymentEnvironmentBase environment, CreateDeploymentInfo createExecutionInfo,
            CancellationToken cancellationToken)
        {
            var asUserWithAllPermissions = queryExecutor.AsUserWithAllPermissions();
            var release = createExecutionInfo.Release;
            if (environment is EphemeralDeploymentEnvironment ephemeral)
            {
                // An ephemeral environment being torn down cannot take new deployments.
                if (ephemeral.IsDeprovisioning())
                {
                    throw new DeploymentCreationFailedException("The ephemeral environment is in the process of being deprovisioned.", true);
                }

                // The as-cast yields null for any other lifecycle type, which is rejected next;
                // deploying to an ephemeral environment requires the release's lifecycle to be an
                // ephemeral one.
                var ephemeralEnvironmentLifecycle = await createExecutionInfo.LifecycleService.GetLifecycleBaseAsUserWithAllPermissions(release, cancellationToken) as EphemeralEnvironmentLifecycle;
                if (ephemeralEnvironmentLifecycle == null)
                {
                    throw new DomainException("Ephemeral environment deployments require an ephemeral environment lifecycle.");
                }

                // The channel's ephemeral lifecycle names a parent environment, and the chosen
                // ephemeral environment must hang off that same parent.
                if (ephemeralEnvironmentLifecycle.ParentEnvironmentId.Value != ephemeral.ParentEnvironmentId)
                {
                    throw new DomainException(
                        "Cannot deploy to ephemeral environment '" + ephemeral.Name + "'. To deploy to an existing ephemeral environment, check that the parent environment specified on this project's ephemeral environment channel matches the parent of the desired ephemeral environment.");
                }
                // Ephemeral deployments skip phase progression entirely; passing the checks above
                // is enough.
                return;
            }

            var lifecycle = await createExecutionInfo.LifecycleService.GetLifecycleAsUserWithAllPermissions(release, cancellationToken);
            // Deployment summaries are read with all permissions, so progression is judged on
            // every past deployment, not only those the caller can see.
            var unrestrictedDeploymentSummaries = await createExecutionInfo.DeploymentSummaryService.GetDeploymentSummaries(asUserWithAllPermissions, release, cancellationToken);

            LifecycleProgression lifecycleProgression;
            ReferenceCollection<DeploymentEnvironmentId> progressionEnvironments;
            if (tenant == null)
            {
                // Untenanted deployments use the release-wide allowed environments.
                lifecycleProgression = createExecutionInfo.LifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(), unrestrictedDeploymentSummaries, environments, lifecycle);
                progressionEnvironments = lifecycleProgression.AllowedEnvironments;
            }
            else
            {
                // Tenanted deployments are evaluated for just this tenant, and the allowed set is
                // read from that tenant's entry.
                lifecycleProgression = createExecutionInfo.LifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(), unrestrictedDeploymentSummaries, environments, lifecycle, new[] {tenant}, release.ProjectId);
                progressionEnvironments = lifecycleProgression.AllowedTenantEnvironments[tenant.Id.ToTenantId()];
            }

            if (!progressionEnvironments.Contains(environment.Id.ToDeploymentEnvironmentId()))
            {
                // When progression is frozen by an unresolved defect, that reason is reported
                // instead of the generic lifecycle message.
                if (lifecycleProgression.Frozen)
                {
                    throw new DeploymentCreationFailedException("The release has unresolved defects and cannot be deployed to this environment.", true);
                }

                // For example, with a lifecycle of Dev then Test and the release deployed only to
                // Dev, a request for an environment outside the allowed set lands here.
                throw new DeploymentCreationFailedException("The release has not been deployed to the required environments" + (tenant != null ? " for " + tenant.Name : "") + " before it can be promoted to this environment. Check the lifecycle associated with this project's deployment process.", true);
            }
        }

        /// <summary>
        /// Chooses how long tentacle files are kept for this deployment. An ephemeral lifecycle
        /// carries its own policy, while a regular lifecycle picks the policy of the phase that
        /// holds the environment.
        /// </summary>
        protected override async Task<TentacleRetentionPolicy> GetRetentionPeriod(DeploymentEnvironmentBase environment, List<StaticDeploymentEnvironment> environments, CreateDeploymentInfo createExecutionInfo, CancellationToken cancellationToken)
        {
            var lifecycleBase = await createExecutionInfo.LifecycleService.GetLifecycleBaseAsUserWithAllPermissions(createExecutionInfo.Release, cancellationToken);

            if (lifecycleBase is EphemeralEnvironmentLifecycle ephemeralEnvironmentLifecycle)
            {
                return ephemeralEnvironmentLifecycle.TentacleRetentionPolicy;
            }

            if (lifecycleBase is Lifecycle lifecycle)
            {
                // The phase view is built over all static environments so the environment's phase,
                // and with it its policy, can be found.
                var phaseView = lifecycle.BuildPhaseView(environments);
                var policy = lifecycle.GetTentacleRetentionPolicyForEnvironment(phaseView, environment);

                // A phase left on the default policy defers to a space-wide setting, but only
                // while the centralized retention toggle is on.
                if (policy is DefaultTentacleRetentionPolicy)
                {
                    var isEnabled = await centralizedRetentionLifecycleFeatureToggle.IsEnabled(cancellationToken);

                    if (!isEnabled)
                        return new ForeverTentacleRetentionPolicy();

                    return defaultTentacleRetentionPolicyDocumentStore.Query().Single().ToTentacleRetentionPolicy();
                }

                return policy;
            }

            // Any lifecycle type other than the two handled above is rejected rather than given a
            // guessed policy.
            throw new InvalidOperationException("The lifecycleBase is not a recognized Lifecycle type.");
        }

        protected override async ValueTask<ServerTask> CreateServerTask(Deployment execution, DateTimeOffset queueTime, DateTimeOffset? queueTimeExpiry, Tenant tenant, Project project, Release release, DeploymentEnvironmentBase environment,
            CreateDeploymentInfo createInfo, CancellationToken cancellationToken)
        {
            // The task weight depends on whether this deployment is a child of another task.
            var serverTaskWeight = await executionWeightCalculator.Calculate(execution, createInfo.ParentServerTaskId != null, cancellationToken);
            // The expiry is derived from the requested expiry with the clock by the base helper
            // before the deploy task is built; the parent, external and batch ids from
            // CreateDeploymentInfo are stored on the task.
            return await serverTaskFactory.Deploy(execution, project, release, environment, tenant, queueTime, GetQueueTimeExpiry(queueTime, queueTimeExpiry, clock), serverTaskWeight, createInfo.ParentServerTaskId, createInfo.ExternalId, createInfo.BatchId, cancellationToken);
        }

        protected override async Task CreateExecutionQueuedEvent(IOctopusQueryExecutor queryExecutor, IRawEventStore eventStore, Project project, Release release, Deployment deployment, DeploymentEnvironmentBase environment, Tenant tenant, bool isScheduledDeployment,
            DateTimeOffset queueTime, CreateDeploymentInfo createDeploymentInfo, CancellationToken cancellationToken)
        {
            // Builds the audit event that records the deployment as queued, including whether it
            // was scheduled and its queue time.
            var eventBuilder = DeploymentEventBuilder.BuildDeploymentQueuedEvent(deployment.SpaceId, deployment, project, tenant, release, environment, false, isScheduledDeployment, queueTime);
            // The event is stored through a system-runner executor rather than under the caller's
            // identity.
            await eventStore.StoreAsync(queryExecutor.AsSystemRunner(), eventBuilder, cancellationToken);
        }

        /// <summary>
        /// Returns the most recently assembled release of the project other than this one,
        /// regardless of environment, or null when the project has no other release.
        /// </summary>
        protected override Release GetPreviousRelease(IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, Release release, Project project)
        {
            return queryExecutorAsUserWithAllPermissions.Query<Release>()
                .Where(x => x.Id != release.Id && x.ProjectId == project.Id.ToProjectId())
                .OrderByDescending(x => x.Assembled)
                .FirstOrDefault();
        }

        /// <summary>
        /// The release of the latest deployment of the project to this environment with another
        /// release, or null if there is none.
        /// </summary>
        protected override Release GetPreviousReleaseForEnvironment(IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, Project project, DeploymentEnvironmentBase environment, Release release)
        {
            // Without an environment there is nothing to compare, so no previous release is
            // reported.
            if (environment == null)
                return null;

            var environmentId = environment.Id.ToDeploymentEnvironmentId();
            // Deployments of the current release are excluded, so redeploying a release finds the
            // one before it. For example, history R1, R2 with R2 being deployed again returns R1.
            var previous = queryExecutorAsUserWithAllPermissions.Query<Deployment>()
                .Where(d => d.ProjectId == project.Id.ToProjectId() && d.EnvironmentId == environmentId && d.ReleaseId != release.Id)
                .OrderByDescending(d => d.Created)
                .FirstOrDefault();

            return previous != null ? queryExecutorAsUserWithAllPermissions.Load<Release, ReleaseId>(previous.ReleaseId) : null;
        }

        /// <summary>
        /// Validates the process actions against the environment, tenant, variables and skip list.
        /// The process is read from the info argument and the channel from createExecutionInfo.
        /// </summary>
        protected override void ValidateDeploymentProcessActions(Project project, DeploymentEnvironmentBase environment, Tenant tenant, ITenantTagTester tenantTagTester, BaseTagTesterFactory tagTesterFactory,
            CreateDeploymentInfo createExecutionInfo, ReadOnlyVariableCollection variables, ReferenceCollection skipActions, CreateDeploymentInfo info)
        {
            new DeploymentProcessActionsValidator().ValidateActions(project, info.DeploymentProcess, environment, tenant, tenantTagTester, tagTesterFactory, variables,
                createExecutionInfo.Channel, skipActions);
        }

        /// <summary>
        /// The channel from the deployment info is part of the applicability test, so
        /// channel-scoped steps are filtered here as well as in previews.
        /// </summary>
        protected override bool AppliesToScenario(DeploymentAction action, DeploymentEnvironmentBase environment, ITenantTagTester tenantTagTester, BaseTagTesterFactory tagTesterFactory, CreateDeploymentInfo createExecutionInfo, ReadOnlyVariableCollection variables, string[] skipped = null)
        {
            return action.AppliesToScenarioForDeployments(environment, createExecutionInfo.Channel, tenantTagTester, tagTesterFactory,
                variables, skipped);
        }

        /// <summary>
        /// Tenanted deployments must target an environment the tenant is connected to and satisfy
        /// the channel's tenant tag rules. Untenanted deployments are refused for tenant-only
        /// projects unless the environment is ephemeral.
        /// </summary>
        protected override void ValidateTenantConnection(Tenant tenant, Project project, DeploymentEnvironmentBase environment, CreateDeploymentInfo createInfo)
        {
            if (tenant != null)
            {
                ValidateTenantEnvironmentIsConnected(tenant, project, environment);

                // The task queue will allow tasks from any tenanted project with : so we need to validate this in the
                // task creation code
                if (!createInfo.Channel.AppliesToTenant(tagTesterFactory.TenantTagTesterFor(TenantMapper.Map(tenant))))
                    throw new DeploymentCreationFailedException($"Releases in the '{createInfo.Channel.Name}' channel can only be deployed to matching tenants. '{tenant.Name}' is missing one or more of those tags. {OctoLink.Create("MultiTenantChannels")}");
            }
            else if (!project.CanPerformUntenantedDeployments() && !(environment is EphemeralDeploymentEnvironment))
            {
                // Raised through CreateFailedException, so the message arrives as a
                // DeploymentCreationFailedException with remedy text.
                throw CreateFailedException($"{project.Name} can only be deployed to tenants. Either deploy this release to a tenant, or configure this project to allow untenanted deployments. {OctoLink.Create("MultiTenantProjectTenantRequired")}");
            }
        }

        /// <summary>
        /// Every deployment must name a user with a non-empty username; a missing user and a blank
        /// username are rejected with separate messages.
        /// </summary>
        protected override void ValidateUsername(IUser user)
        {
            if (user == null)
                throw new DeploymentCreationFailedException("No user has been associated with this deployment. Due to auditing requirements the user who instigates deployments must be recorded. Deployments generated by the auto-events should still record as being by the SystemUser");
            if (string.IsNullOrEmpty(user.Username))
                throw new DeploymentCreationFailedException($"The user `{user.Id}` marked as creating this deployment appears to have an empty Username. " +
                                                            "Due to auditing requirements the user who instigates deployments must be recorded.");
        }

        /// <summary>
        /// Fills in fields that need no variables: the legacy process id string, the channel, the
        /// release notes and the display name. Release notes here are computed for any environment
        /// type, unlike in previews.
        /// </summary>
        protected override async Task FillOutExecutionProperties(IOctopusQueryExecutor queryExecutor, Deployment execution, DeploymentEnvironmentBase environment, Tenant tenant, Project project, IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions, CreateDeploymentInfo createExecutionInfo, CancellationToken cancellationToken)
        {
            execution.DeploymentProcessId = createExecutionInfo.DeploymentProcess.Id.ToLegacyStringId();
            execution.ChannelId = createExecutionInfo.Channel.Id.ToChannelId();
            // All releases of the project are loaded so release notes can span the releases
            // between the previous deployment and this one.
            var releasesForProject = queryExecutor.AsUserWithAllPermissions().Query<Release>().Where(r => r.ProjectId == project.Id.ToProjectId()).ToArray();
            execution.Changes = await deploymentWorkItemCalculator.GetDeploymentReleaseNotes(queryExecutor, createExecutionInfo.Release, releasesForProject, environment, tenant, project.DiscreteChannelRelease, cancellationToken);
            execution.Name = Deployment.GetName(queryExecutorAsUserWithAllPermissions, environment, createExecutionInfo.Release, tenant);
        }

        protected override async Task FillOutExecutionPropertiesWithVariables(IOctopusQueryExecutor queryExecutor, Deployment execution, DeploymentEnvironmentBase environment, Tenant tenant, Project project, IDictionary<string, string> allTargets, VariableCollection variables, Release snapshot, CancellationToken token)
        {
            // The channel is read again from the snapshot's channel id with all permissions,
            // because the changes template can refer to channel data.
            var deploymentChannel = await channelDocumentStore.Get(snapshot.ChannelId.Value, QueryOptions.AsUserWithAllPermissions(), token);

            // The tenant is optional here; the template is expanded with the full target
            // id-to-name map and the final variables.
            execution.ChangesMarkdown = deploymentWorkItemCalculator.ExpandDeploymentChangesTemplate(project, snapshot.DeploymentSettings.DeploymentChangesTemplate, environment.Id.ToDeploymentEnvironmentId(), tenant?.Id.ToTenantId(), allTargets, variables, deploymentChannel);
        }

        /// <summary>
        /// Maps the latest successful task for the environment back to its deployment and release.
        /// A null task, a missing deployment id argument or a missing deployment each give nulls in
        /// the tuple.
        /// </summary>
        protected override (Release, Deployment) GetPreviousSuccessfulExecutionForEnvironment(IOctopusQueryExecutor queryExecutor, ServerTask latestSuccessfulExecutionTask)
        {
            // Assume deployment task if this method is called
            var deploymentId = latestSuccessfulExecutionTask?.Arguments.GetValue(Octopus.Core.Resources.BuiltInTasks.Deploy.Arguments.DeploymentId)?.ToString().ToDeploymentId();

            // Loading the deployment is what links a task to its release, so the release stays
            // null whenever the deployment is absent.
            var deployment = deploymentId is not null ? queryExecutor.Load<Deployment, DeploymentId>(deploymentId) : null;
            var previous = deployment is not null ? queryExecutor.Load<Release, ReleaseId>(deployment.ReleaseId) : null;

            // Returned in (release, deployment) order, which CreateManifestVariables reads as
            // Item1 and Item2.
            return (previous, deployment);
        }

        protected override IQueryable<ServerTask> LastSuccessfulExecutionTaskQuery(Project project, DeploymentEnvironmentBase environment, Tenant tenant, Release snapshot)
        {
            // Runbook runs share the task table, so tasks with a runbook id are filtered out to
            // leave only deployment tasks.
            return base.LastSuccessfulExecutionTaskQuery(project, environment, tenant, snapshot).Where(task => task.RunbookId == null);
        }

        /// <summary>
        /// Every failure raised through the base pipeline surfaces as a
        /// DeploymentCreationFailedException; appendRemedy controls whether remedy text is added.
        /// </summary>
        protected override DomainException CreateFailedException(string message, bool appendRemedy = true)
        {
            return new DeploymentCreationFailedException(message, appendRemedy);
        }

        protected override bool AllowDeploymentsToNoTargets(Release release)
        {
            // Read from the release snapshot's deployment settings, so the connectivity policy in
            // force when the release was created applies.
            return release.DeploymentSettings.ConnectivityPolicy.AllowDeploymentsToNoTargets;
        }

        /// <summary>
        /// Assembles the deployment's variables through the manifest factory, passing in web portal
        /// listen prefixes, previous releases and deployments, tenant data, resolved certificates
        /// and accounts, and the space's default PowerShell edition.
        /// </summary>
        protected override async Task<VariableCollection> CreateManifestVariables(IOctopusQueryExecutor queryExecutor, Deployment execution, User user, CreateDeploymentInfo createInfo, Release snapshot, Project project,
            IProcess deploymentProcess, DeploymentEnvironmentBase environment, ServerTask task, ProjectGroup projectGroup,
            VariableCollection projectVariables, VariableCollection libraryVariables, VariableCollection processTemplateVariables, VariableCollection projectTemplateVariables, VariableCollection projectTemplateParameterValues, Release previousRelease, Release previousReleaseForEnvironment,
            (Release snapshot, Deployment execution) previousSuccessfulExecutionForEnvironment, Tenant tenant, Space space,
            VariableCollection tenantVariables, IOctopusQueryExecutor queryExecutorAsUserWithAllPermissions,
            ICollection<Certificate> certificates, ICollection<SpaceAccount> accounts,
            ICollection<PlatformHubAccount> platformHubAccounts, CancellationToken cancellationToken)
        {
            // The singleton features document must exist; it supplies the default PowerShell
            // edition passed as the last manifest argument.
            var featuresConfiguration = await featuresConfigurationDocumentStore.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);
            // The previous successful pair is passed deployment first (Item2), then release
            // (Item1), matching the order of the manifest factory's parameters.
            return await manifestFactory.CollectForDeploymentCreation(
                nodeWebPortalConfigurationStore.GetListenPrefixes(),
                execution,
                project,
                deploymentProcess,
                environment,
                snapshot,
                createInfo.Channel,
                task,
                execution.TentacleRetentionPeriod,
                projectGroup,
                user,
                projectVariables,
                libraryVariables,
                processTemplateVariables,
                projectTemplateVariables,
                projectTemplateParameterValues,
                previousRelease,
                previousReleaseForEnvironment,
                previousSuccessfulExecutionForEnvironment.Item2,
                previousSuccessfulExecutionForEnvironment.Item1,
                tenant,
                space,
                canonicalTagNameMapper,
                tenantVariables,
                new ActionTemplateVersionFinder(queryExecutorAsUserWithAllPermissions),
                certificates,
                accounts,
                platformHubAccounts,
                featuresConfiguration.DefaultPowerShellEdition, 
                cancellationToken);
        }

        /// <summary>
        /// Contains all the information required to create a deployment
        /// </summary>
        public class CreateDeploymentInfo : ICreateExecutionInfo
        {
            /// <summary>
            /// Stores references only, with no checks; the base pipeline reads these through the
            /// ICreateExecutionInfo members below.
            /// </summary>
            public CreateDeploymentInfo(Release release, Channel channel, DeploymentProcess deploymentProcess, ILifecycleService lifecycleService, ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, IDeploymentSummaryService deploymentSummaryService, ServerTaskId parentServerTaskId, ExternalServerTaskId externalId, string batchId)
            {
                Release = release;
                Channel = channel;
                DeploymentProcess = deploymentProcess;
                LifecycleService = lifecycleService;
                LifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
                DeploymentSummaryService = deploymentSummaryService;
                ParentServerTaskId = parentServerTaskId;
                ExternalId = externalId;
                BatchId = batchId;
            }

            public Release Release { get; }
            public Channel Channel { get; }
            public DeploymentProcess DeploymentProcess { get; }
            public ILifecycleService LifecycleService { get; }
            public ILifecycleProgressionEvaluator LifecycleProgressionEvaluator { get; }
            public IDeploymentSummaryService DeploymentSummaryService { get; }
            /// <summary>
            /// Null for top-level deployments; CreateServerTask uses its presence to weigh and link
            /// child tasks.
            /// </summary>
            public ServerTaskId ParentServerTaskId { get; }
            public ExternalServerTaskId ExternalId { get; }
            public string BatchId { get; }

            /// <summary>
            /// Interface aliases exposing the same release, process and channel under the generic
            /// execution names the base factory uses.
            /// </summary>
            public Release Snapshot => Release;
            public IProcess Process => DeploymentProcess;
            public Channel ChannelMaybe => Channel;
        }
    }
}
