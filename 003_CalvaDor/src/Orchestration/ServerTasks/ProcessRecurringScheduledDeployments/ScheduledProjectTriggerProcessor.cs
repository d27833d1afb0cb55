/*
 * Runs one scheduled project trigger by dispatching on its action type. Three action types create
 * or reuse a release and queue deployments; runbook triggers are handed to another action. Tenant
 * targeting is worked out by GetApplicableTenants, and its result has three meanings. A null
 * result means the trigger is untenanted and gets a single deployment. An empty list means the
 * tenant filters matched no one, which is logged as an error and nothing is deployed. A non-empty
 * list gets one deployment per tenant. Every deployment goes through CreateDeployment, with
 * variables built by GetVariablesToInject.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages.ReleaseCreation;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Diagnostics;
using Octopus.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using Octopus.Variables;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments
{
    /// <summary>
    /// Holds no mutable state of its own; every field is an injected collaborator, so one instance
    /// can process triggers one after another without anything carrying over between calls.
    /// </summary>
    public class ScheduledProjectTriggerProcessor : IScheduledProjectTriggerProcessor
    {
        private readonly IDeploymentFactory deploymentFactory;
        private readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        private readonly ILifecycleService lifecycleService;
        private readonly IDeploymentSummaryService deploymentSummaryService;
        private readonly IOctopusPrincipalLoader octopusPrincipalLoader;
        private readonly IReleaseSelector releaseSelector;
        /// <summary>
        /// Wrapped in Lazy and read only in CreateRelease, where its Value supplies the space id
        /// for a new release; triggers that never create a release never resolve it.
        /// </summary>
        private readonly Lazy<ISpecificSpacePartition> spacePartition;
        private readonly IScheduledRunbookRunAction scheduledRunbookRunAction;
        private readonly TagTesterFactory tagTesterFactory;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        /// <summary>
        /// Shared by every path: loads projects, environments and channels, allocates release and
        /// deployment ids, and is handed to the release factory, deployment factory and event store
        /// so they all work against the same executor.
        /// </summary>
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IDocumentStore<StaticDeploymentEnvironment, string> environmentStore;
        private readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        private readonly IReleaseCreationFactory releaseCreationFactory;
        private readonly IMediator mediator;
        private readonly IRawEventStore eventStore;
        private readonly ILogger logger;
        private readonly IClock clock;
        private readonly IGitRepositoryFactory gitRepositoryFactory;

        /// <summary>
        /// Only stores the injected services; no work happens until ProcessProjectTrigger is
        /// called.
        /// </summary>
        public ScheduledProjectTriggerProcessor(IDeploymentFactory deploymentFactory,
                                                ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
                                                ILifecycleService lifecycleService,
                                                IDeploymentSummaryService deploymentSummaryService,
                                                IOctopusPrincipalLoader octopusPrincipalLoader,
                                                IReleaseSelector releaseSelector,
                                                Lazy<ISpecificSpacePartition> spacePartition,
                                                IScheduledRunbookRunAction scheduledRunbookRunAction,
                                                TagTesterFactory tagTesterFactory,
                                                ICanonicalTagNameMapper canonicalTagNameMapper,
                                                IOctopusQueryExecutor queryExecutor,
                                                IReadOnlyDocumentStore<Tenant, string> tenantStore,
                                                IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
                                                IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
                                                IDocumentStore<StaticDeploymentEnvironment, string> environmentStore,
                                                IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
                                                IReleaseCreationFactory releaseCreationFactory,
                                                IMediator mediator,
                                                IRawEventStore eventStore,
                                                ILogger logger,
                                                IClock clock,
                                                IGitRepositoryFactory gitRepositoryFactory)
        {
            this.deploymentFactory = deploymentFactory;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.octopusPrincipalLoader = octopusPrincipalLoader;
            this.releaseSelector = releaseSelector;
            this.spacePartition = spacePartition;
            this.scheduledRunbookRunAction = scheduledRunbookRunAction;
            this.tagTesterFactory = tagTesterFactory;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.queryExecutor = queryExecutor;
            this.tenantStore = tenantStore;
            this.channelDocumentStore = channelDocumentStore;
            this.releaseStore = releaseStore;
            this.environmentStore = environmentStore;
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.releaseCreationFactory = releaseCreationFactory;
            this.mediator = mediator;
            this.eventStore = eventStore;
            this.logger = logger;
            this.clock = clock;
            this.gitRepositoryFactory = gitRepositoryFactory;
        }

        /// <summary>
        /// Entry point: writes the trigger name and a link to its page into the task log, then runs
        /// the handler for the action type. Any action type not listed throws
        /// InvalidOperationException, so a new trigger action type must be added here before it can
        /// run.
        /// </summary>
        public async Task ProcessProjectTrigger(ProjectTrigger projectTrigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Info($"Processing trigger [{projectTrigger.Name}]({ResolveProjectTriggerWebUrl(projectTrigger)})...");
            switch (projectTrigger.Action.ActionType)
            {
                case TriggerActionType.DeployLatestRelease:
                    await SafelyRedeployOrPromoteCurrentRelease(projectTrigger, taskLog, cancellationToken);
                    break;
                case TriggerActionType.DeployNewRelease:
                    await SafelyDeployNewRelease(projectTrigger, taskLog, cancellationToken);
                    break;
                case TriggerActionType.DeployLatestReleaseToEnvironment:
                    await SafelyDeployLatestReleaseToEnvironment(projectTrigger, taskLog, cancellationToken);
                    break;
                case TriggerActionType.RunRunbook:
                    // Runbook triggers skip the Safely wrappers used by the other cases, so any
                    // failure here reaches the caller without the extra log lines those wrappers
                    // add.
                    await scheduledRunbookRunAction.Execute(projectTrigger, taskLog, cancellationToken);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Tried processing a scheduled trigger but the trigger action was {projectTrigger.Action.ActionType}");
            }
        }

        /// <summary>
        /// Writes the failure to both the server log and the task log at Error level, then uses a
        /// bare throw so the original exception and stack trace reach the caller and the task still
        /// fails.
        /// </summary>
        async Task SafelyRedeployOrPromoteCurrentRelease(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                await RedeployOrPromoteCurrentRelease(trigger, taskLog, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "A scheduled deployment failed while attempting to promote a release");
                taskLog.Error(ex, "A scheduled deployment failed while attempting to promote a release");
                throw;
            }
        }

        /// <summary>
        /// Promotes a release from the source environment to the destination, or redeploys the
        /// destination's current release when both are the same environment, optionally for each
        /// matching tenant.
        /// </summary>
        async Task RedeployOrPromoteCurrentRelease(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var project = await queryExecutor.LoadRequiredAsync<Project>(trigger.ProjectId.Value, cancellationToken);

            // The cast throws InvalidCastException if the action is not a
            // DeployLatestReleaseAction; ProcessProjectTrigger only routes DeployLatestRelease
            // actions here.
            var deployLatestReleaseAction = (DeployLatestReleaseAction)trigger.Action;
            // Single() requires exactly one source environment id; zero ids or several throw
            // InvalidOperationException before anything is deployed.
            var sourceEnvironment = await queryExecutor.LoadRequiredAsync<StaticDeploymentEnvironment>(
                deployLatestReleaseAction.SourceEnvironmentIds.Single().Value, 
                cancellationToken);
            var destinationEnvironment = await queryExecutor.LoadRequiredAsync<StaticDeploymentEnvironment>(
                deployLatestReleaseAction.DestinationEnvironmentId.Value, 
                cancellationToken);
            // Comparing the source id with the destination id decides the mode. If they differ,
            // the release eligible for promotion out of the source is chosen. If they match, the
            // release already current in the destination is redeployed.
            bool promoteToDifferentEnv = deployLatestReleaseAction.SourceEnvironmentIds.Single() != deployLatestReleaseAction.DestinationEnvironmentId;

            // With no channel id the channel stays null. GetApplicableTenants then skips its
            // channel filter, and DeployRelease describes the channel as "any".
            var channel = deployLatestReleaseAction.ChannelId == null
                ? null
                : await queryExecutor.LoadRequiredAsync<Channel>(
                    deployLatestReleaseAction.ChannelId.Value,
                    cancellationToken);

            var tenants = await GetApplicableTenants(
                project, deployLatestReleaseAction.TenantIds, deployLatestReleaseAction.TenantTags, channel, cancellationToken);

            var variablesToInject = GetVariablesToInject(trigger);

            if (tenants == null)
            {
                // May return null when no release qualifies; that case is not handled here but in
                // DeployRelease, which logs an error instead of throwing.
                var releaseToPromote = promoteToDifferentEnv
                    ? await releaseSelector.GetCurrentReleaseEligibleForPromotion(project, sourceEnvironment, destinationEnvironment, channel, cancellationToken)
                    : await releaseSelector.GetCurrentSuccessfulRelease(project, destinationEnvironment, channel, cancellationToken);

                // Only when redeploying a current release is turned off is the destination checked
                // a second time to see whether the chosen release is already there.
                if (deployLatestReleaseAction.ShouldRedeployWhenReleaseIsCurrent == false)
                {
                    var latestReleaseInDestinationEnv = await releaseSelector.GetCurrentSuccessfulRelease(project, destinationEnvironment, channel, cancellationToken);
                    // Skips only when both releases exist and share an id. Example: destination
                    // current R7 and chosen R7 gives a skip; chosen R8 deploys. A null chosen
                    // release falls through to DeployRelease's error message.
                    if (latestReleaseInDestinationEnv != null && releaseToPromote != null && latestReleaseInDestinationEnv.Id == releaseToPromote.Id)
                    {
                        var channelText = channel == null ? "" : " and channel " + channel?.Name;
                        taskLog.Info(
                            $"Skipping deployment of release ({releaseToPromote.Id}) from {sourceEnvironment.Name} ({sourceEnvironment.Id}) to {destinationEnvironment.Name} ({destinationEnvironment.Id}) for project {project.Name}{channelText}. Release is already current in {destinationEnvironment.Name} ({destinationEnvironment.Id}). Trigger configured not to re-deploy release if already in destination environment.");
                        return;
                    }
                }
                
                // A null tenant makes this a single untenanted deployment.
                await DeployRelease(project, sourceEnvironment, destinationEnvironment, channel,
                    null, releaseToPromote, variablesToInject, taskLog, cancellationToken);
            }
            else
            {
                // Same choice as the untenanted branch, but the selector returns a dictionary with
                // one chosen release per tenant, so tenants can be at different releases.
                var releasesToPromoteForEachTenant = promoteToDifferentEnv
                    ? await releaseSelector.GetCurrentReleaseEligibleForPromotion(project, sourceEnvironment, destinationEnvironment, channel, tenants, cancellationToken)
                    : await releaseSelector.GetCurrentSuccessfulRelease(project, destinationEnvironment, channel, tenants, cancellationToken);

                // Yields an empty list when redeploying is allowed, so in that case every tenant
                // in the loop below is deployed.
                var tenantsNotToDeployTo = await GetTenantsNotToDeployTo(deployLatestReleaseAction.ShouldRedeployWhenReleaseIsCurrent,
                    releasesToPromoteForEachTenant, project, destinationEnvironment, channel, tenants, cancellationToken);

                // Deploy promoted releases for tenants that need it 
                foreach (var tenant in tenants)
                {
                    // Membership is checked with List.Contains against the tenant objects returned
                    // by GetTenantsNotToDeployTo, which are the keys of the same dictionary used
                    // here.
                    if (!tenantsNotToDeployTo.Contains(tenant))
                    {
                        // Each tenant is deployed on its own in sequence; an exception for one
                        // tenant stops the loop, and the tenants after it are not deployed.
                        await DeployRelease(project, sourceEnvironment, destinationEnvironment, channel,
                            tenant, releasesToPromoteForEachTenant[tenant], variablesToInject, taskLog, cancellationToken);
                    }
                    else
                    {
                        var channelText = channel == null ? "" : " and channel " + channel.Name;
                        // A tenant only reaches this branch when its chosen release matched the
                        // destination's current release by id, so the release here is never null.
                        var release =  releasesToPromoteForEachTenant[tenant];
                        taskLog.Info(
                            $"Skipping deployment of release ({release.Id}) from {sourceEnvironment.Name} ({sourceEnvironment.Id}) to {destinationEnvironment.Name} ({destinationEnvironment.Id}) for {tenant.Name} ({tenant.Id}) and {project.Name} project{channelText}. Release is already current in {destinationEnvironment.Name} ({destinationEnvironment.Id}). Trigger configured not to re-deploy release if already in destination environment.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the tenants whose chosen release is already the current successful release in
        /// the destination. The current releases for all tenants are fetched in one selector call.
        /// Example: tenant A chosen R5 with destination R5 is returned. Tenant B chosen R5 with
        /// destination R4 is not. Tenant C, absent from the destination dictionary, is not returned
        /// either.
        /// </summary>
        async Task<List<Tenant>> GetTenantsNotToDeployTo(bool shouldRedeployWhenReleaseIsCurrent,
            IReadOnlyDictionary<Tenant, Release> releasesToPromoteForEachTenant, Project project,
            StaticDeploymentEnvironment destinationEnvironment, Channel? channel, IReadOnlyCollection<Tenant> tenants,
            CancellationToken cancellationToken)
        {
            // When redeploying is allowed no tenant is excluded, and the destination is not
            // queried at all.
            if (shouldRedeployWhenReleaseIsCurrent) return new List<Tenant>();
            
            var tenantsAlreadyHaveRelease = new List<Tenant>();
            var latestReleaseForDestinationEnvironment =
                await releaseSelector.GetCurrentSuccessfulRelease(project, destinationEnvironment, channel, tenants, cancellationToken);
            foreach (var tenantAndRelease in releasesToPromoteForEachTenant)
            {
                var tenant = tenantAndRelease.Key;
                var releaseToPromote = tenantAndRelease.Value;

                // A tenant with no entry in the destination results is treated as not having the
                // release, so it stays in the deploy set.
                if (latestReleaseForDestinationEnvironment.TryGetValue(tenant, out var latestReleaseForDestinationEnv))
                {
                    // A null on either side counts as "not current", so a tenant with no chosen
                    // release is never excluded here and reaches DeployRelease's error path
                    // instead.
                    bool releaseIsAlreadyCurrentInEnvironment = releaseToPromote != null &&
                                                                latestReleaseForDestinationEnv != null &&
                                                                releaseToPromote.Id == latestReleaseForDestinationEnv.Id;
                    if (releaseIsAlreadyCurrentInEnvironment)
                    {
                        tenantsAlreadyHaveRelease.Add(tenant);
                    }
                }
            }

            return tenantsAlreadyHaveRelease;
        }

        /// <summary>
        /// Same pattern as SafelyRedeployOrPromoteCurrentRelease: log, then rethrow with the
        /// original stack. The server log entry is written at Information level while the task log
        /// gets Error.
        /// </summary>
        async Task SafelyDeployNewRelease(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                await DeployNewRelease(trigger, taskLog, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Information(ex, "A scheduled trigger failed while attempting to create and deploy a release");
                taskLog.Error(ex, "A scheduled trigger failed while attempting to create and deploy a release");
                throw;
            }
        }

        /// <summary>
        /// Same log-then-rethrow wrapper for the deploy-latest-release action, with the server log
        /// again at Information level.
        /// </summary>
        async Task SafelyDeployLatestReleaseToEnvironment(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            try
            {
                await DeployLatestReleaseToEnvironment(trigger, taskLog, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Information(ex, "A scheduled trigger failed while attempting to deploy latest release to first environment");
                taskLog.Error(ex, "A scheduled trigger failed while attempting to deploy latest release to first environment");
                throw;
            }
        }

        /// <summary>
        /// Creates one new release in the chosen channel and queues a deployment of it to the
        /// action's environment. That is one deployment when untenanted, or one per matching
        /// tenant.
        /// </summary>
        async Task DeployNewRelease(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var projectId = trigger.ProjectId;
            var action = trigger.Action as DeployNewReleaseAction;
            
            var project = await queryExecutor.LoadRequiredAsync<Project>(projectId.Value, cancellationToken);
            // A git ref is used only when the action carries a non-empty one; otherwise it stays
            // null and the project path carries no ref.
            var gitRef = !string.IsNullOrEmpty(action?.VersionControlReference?.GitRef) ? action.VersionControlReference.GitRef.ToGitRef() : null;
            var projectPath = (projectId, gitRef).ToProjectPath();
            // The project reference built from this path supplies the deployment settings id
            // below, and the release factory receives it later.
            var projectReference = ProjectReference.FromProjectPath(project, projectPath);

            var environment = await environmentStore.GetAsync(action!.EnvironmentId.Value, cancellationToken);
            // These settings are read once and then copied into the new release by CreateRelease.
            var settings = await deploymentSettingsDocumentStore.GetAsync(projectReference.DeploymentSettingsId, cancellationToken);

            Channel? channel;
            // Without an explicit channel, the project's default channel is found by querying the
            // stored JSON for IsDefault set to true, taking the first match.
            if (action!.ChannelId == null)
            {
                channel = await channelDocumentStore.Query()
                    .Where(c => c.ProjectId == project.Id.ToProjectId())
                    .WhereJsonFieldEquals("$.IsDefault", "true")
                    .FirstOrDefaultAsync(cancellationToken);
            }
            else
            {
                channel = await channelDocumentStore.GetAsync(action.ChannelId.Value, cancellationToken);
            }
            taskLog.Info($"Creating and deploying a new release for project {project.Name} in the {channel.Name} channel to {environment.Name}.");

            var tenants = await GetApplicableTenants(
                project, action.TenantIds, action.TenantTags, channel, cancellationToken);

            // A non-null but empty list means tenant ids or tags were given but nothing matched.
            // That is logged as an error and returns normally, and no release is created.
            if (tenants != null && !tenants.Any())
            {
                taskLog.Error(
                    $"Could not find any tenants to target when creating a new release for project {project.Name} in the {channel.Name} channel to {environment.Name}.");
            }
            else
            {
                // The release is created once, before any deployment, and shared by every tenant
                // below; a failure in CreateRelease means nothing is deployed.
                var newRelease = await CreateRelease(projectReference, settings, channel, trigger, cancellationToken);
                taskLog.Info($"Created release {newRelease.Version} for project {project.Name} in the {channel.Name} channel");
                // Built after the release exists; the same dictionary is reused for every
                // deployment queued below.
                var variablesToInject = GetVariablesToInject(trigger);

                if (tenants == null)
                {
                    var deployment = await CreateDeployment(project, newRelease, environment, null, variablesToInject, cancellationToken);
                    taskLog.Info(
                        $"Queued a deployment of release [{newRelease.Version}]({WebUrlResolver.ResolveReleaseWebUrl(newRelease.SpaceId, newRelease.Id)}) for project [{project.Name}]({project.Id}) in the {channel.Name} channel {environment.Name}. [View deployment]({WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id)}).");
                }
                else
                {
                    foreach (var tenant in tenants)
                    {
                        var deployment = await CreateDeployment(project, newRelease, environment, tenant, variablesToInject, cancellationToken);
                        taskLog.Info(
                            $"Queued a deployment of release [{newRelease.Version}]({WebUrlResolver.ResolveReleaseWebUrl(newRelease.SpaceId, newRelease.Id)}) for project [{project.Name}]({project.Id}) in the {channel.Name} channel {environment.Name} for the tenant {tenant.Name}. [View deployment]({WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id)}).");
                    }
                }
            }
        }

        /// <summary>
        /// Finds the most recently assembled release of the project, limited to the resolved
        /// channel, and deploys it to the action's environment. It can skip targets that already
        /// run it.
        /// </summary>
        async Task DeployLatestReleaseToEnvironment(ProjectTrigger trigger, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var projectId = trigger.ProjectId;
            var action = trigger.Action as DeployLatestReleaseToEnvironmentAction;
            var project = await queryExecutor.LoadRequiredAsync<Project>(projectId.Value, cancellationToken);
            var environment = await environmentStore.GetAsync(action!.EnvironmentId.Value, cancellationToken);

            Channel? channel;
            // Channel lookup works as in DeployNewRelease: the explicit channel id if set,
            // otherwise the project's default channel.
            if (action!.ChannelId == null)
            {
                channel = await channelDocumentStore.Query()
                    .Where(c => c.ProjectId == project.Id.ToProjectId())
                    .WhereJsonFieldEquals("$.IsDefault", "true")
                    .FirstOrDefaultAsync(cancellationToken);
            }
            else
            {
                channel = await channelDocumentStore.GetAsync(action.ChannelId.Value, cancellationToken);
            }
            
            taskLog.Info($"Deploying latest release for project {project.Name} to {environment.Name}.");
            
            // Starts from every release of the project and narrows to the channel only when one
            // was resolved; with no channel, releases from all channels compete.
            var releaseQuery = releaseStore.Query()
                .Where(r => r.ProjectId == project.Id.ToProjectId());
            if (channel != null)
            {
                releaseQuery = releaseQuery.Where(r => r.ChannelId == channel.Id.ToChannelId());
            }

            // Ordering by Assembled descending and taking the first picks the newest release;
            // FirstOrDefault yields null when the project has none.
            var latestRelease = await releaseQuery
                .OrderByDescending(r => r.Assembled)
                .FirstOrDefaultAsync(cancellationToken);

            // No release at all is reported as a task log error and the method returns without
            // throwing.
            if (latestRelease == null)
            {
                taskLog.Error($"Could not find any releases for project {project.Name}.");
            }
            else
            {
                var tenants = await GetApplicableTenants(
                    project, action.TenantIds, action.TenantTags, channel, cancellationToken);

                // Tenant filters that match nothing are reported as an error and nothing is
                // deployed, as in DeployNewRelease.
                if (tenants != null && !tenants.Any())
                {
                    taskLog.Error(
                        $"Could not find any tenants to target when deploying to first environment for project {project.Name} in {(channel == null ? "any" : "the " + channel.Name)} channel to {environment.Name}.");
                }
                else
                {
                    var variablesToInject = GetVariablesToInject(trigger);

                    if (tenants == null)
                    {
                        // When redeploying is turned off, the destination's current successful
                        // release is compared with the newest release by id. A match logs a skip
                        // and returns before any deployment is queued.
                        if (!action.ShouldRedeployWhenReleaseIsCurrent)
                        {
                            var latestReleaseInDestinationEnv =
                                await releaseSelector.GetCurrentSuccessfulRelease(project, environment, channel, cancellationToken);
                            if (latestReleaseInDestinationEnv != null && latestReleaseInDestinationEnv.Id == latestRelease.Id)
                            {
                                taskLog.Info(
                                    $"Skipping deployment of release [{latestRelease.Version}] to {environment.Name} for project {project.Name} in {(channel == null ? "any" : "the " + channel.Name)} channel. Release is already current in {environment.Name} and trigger is configured not to re-deploy.");
                                return;
                            }
                        }
                        
                        var deployment = await CreateDeployment(project, latestRelease, environment, null, variablesToInject, cancellationToken);
                        taskLog.Info(
                            $"Queued a deployment of release [{latestRelease.Version}]({WebUrlResolver.ResolveReleaseWebUrl(latestRelease.SpaceId, latestRelease.Id)}) for project [{project.Name}]({project.Id}) in {(channel == null ? "any" : "the " + channel.Name)} channel to {environment.Name}. [View deployment]({WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id)}).");
                    }
                    else
                    {
                        if (!action.ShouldRedeployWhenReleaseIsCurrent)
                        {
                            // Every tenant is mapped to the same newest release, so the helper
                            // returns exactly the tenants already running it. The flag passed is
                            // false in this branch, so the helper always queries the destination.
                            var tenantsNotToDeployTo = await GetTenantsNotToDeployTo(action.ShouldRedeployWhenReleaseIsCurrent,
                                tenants.ToDictionary(t => t, a => latestRelease), project, environment, channel, tenants, cancellationToken);

                            foreach (var tenantAlreadyHaveRelease in tenantsNotToDeployTo)
                            {
                                var channelText = channel == null ? "" : " and channel " + channel.Name;
                                taskLog.Info(
                                    $"Skipping deployment of release [{latestRelease.Version}] to {environment.Name} for {tenantAlreadyHaveRelease.Name} ({tenantAlreadyHaveRelease.Id}) and {project.Name} project{channelText}. Release is already current in {environment.Name} and trigger is configured not to re-deploy.");
                            }

                            // The remaining tenants are rebuilt into a new list, and the foreach
                            // below iterates only those that still need the release.
                            tenants = tenants.Where(tenant => !tenantsNotToDeployTo.Contains(tenant)).ToList();

                            // If every tenant was excluded, one summary line is logged and the
                            // method returns without queuing anything.
                            if (!tenants.Any())
                            {
                                taskLog.Info(
                                    $"All tenants already have release [{latestRelease.Version}] and trigger is configured not to re-deploy.");
                                return;
                            }
                        }

                        // Tenants are deployed one by one; a failure for one tenant stops the
                        // rest.
                        foreach (var tenant in tenants)
                        {
                            var deployment = await CreateDeployment(project, latestRelease, environment, tenant, variablesToInject, cancellationToken);
                            taskLog.Info(
                                $"Queued a deployment of release [{latestRelease.Version}]({WebUrlResolver.ResolveReleaseWebUrl(latestRelease.SpaceId, latestRelease.Id)}) for project [{project.Name}]({project.Id}) in {(channel == null ? "any" : "the " + channel.Name)} channel to {environment.Name} for the tenant {tenant.Name}. [View deployment]({WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id)}).");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by both branches of RedeployOrPromoteCurrentRelease. It logs what is about to
        /// happen, then queues the deployment, or logs an error when no release was found.
        /// </summary>
        async Task DeployRelease(Project project, StaticDeploymentEnvironment sourceEnvironment, StaticDeploymentEnvironment destinationEnvironment,
            Channel? channel, Tenant? tenant, Release? releaseToPromote, ConcurrentDictionary<string, string>? variablesToInject,
            ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // An ordinal string comparison of the two environment ids chooses "Promoting" or
            // "Redeploying" wording and whether the description mentions the source environment.
            var promote = !string.Equals(sourceEnvironment.Id, destinationEnvironment.Id);
            // Built once and reused in the start, error and queued messages. Example: promoting
            // from Test to Prod for tenant Acme in the Beta channel reads "project [X](url) in
            // Beta channel from Test to Prod for the tenant Acme".
            var descriptionOfDeployment = $"project [{project.Name}]({WebUrlResolver.ResolveProjectWebUrl(project.SpaceId, project.Id.ToProjectId())}) in {(channel == null ? "any" : channel.Name)} channel {(promote ? "from " + sourceEnvironment.Name + " " : "")}to {destinationEnvironment.Name}{(tenant == null ? "" : " for the tenant " + tenant.Name)}";
            taskLog.Info((promote ? "Promoting" : "Redeploying") +
                         " the current release for " + descriptionOfDeployment + ".");

            // A missing release only writes an error to the task log; no exception is raised, so
            // the task continues and later tenants in the caller's loop still run.
            if (releaseToPromote == null)
            {
                taskLog.Error(
                    "Could not find an eligible release to " +
                    (promote ? "promote" : "deploy") + " for " +
                    descriptionOfDeployment);
            }
            else
            {
                var deployment = await CreateDeployment(project, releaseToPromote, destinationEnvironment, tenant, variablesToInject, cancellationToken);
                taskLog.Info(
                    $"Queued a deployment of release [{releaseToPromote.Version}]({WebUrlResolver.ResolveReleaseWebUrl(releaseToPromote.SpaceId, releaseToPromote.Id)}) for {descriptionOfDeployment}. [View deployment]({WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id)}).");
            }
        }

        /// <summary>
        /// Combines two sources of variables. The action's Variables string is parsed as a JSON
        /// object of string names to string values; null or empty gives an empty dictionary. The
        /// trigger's own variables are then added with AddRange. Example: Variables {"Env":"Blue"}
        /// yields a dictionary starting with Env=Blue, plus whatever the trigger contributes.
        /// </summary>
        static ConcurrentDictionary<string, string> GetVariablesToInject(ProjectTrigger trigger)
        {
            // Casting to ScopedDeploymentAction requires each deployment action type routed here
            // to derive from it; any other type throws InvalidCastException.
            var actionVariables = ((ScopedDeploymentAction)trigger.Action).Variables;
            var variablesToInject = string.IsNullOrEmpty(actionVariables)
                ? new ConcurrentDictionary<string, string>()
                : JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(actionVariables);
            variablesToInject.AddRange(trigger.GetVariables());
            return variablesToInject;
        }

        /// <summary>
        /// Returns null when the action names no tenant ids and no tenant tags; callers read that
        /// null as "untenanted". Otherwise it returns the project's tenants that match the ids or
        /// tags, that the channel applies to, and that are not disabled. That list can be empty.
        /// </summary>
        async Task<IReadOnlyCollection<Tenant>> GetApplicableTenants(Project project, ReferenceCollection<TenantId> tenantIds, ReferenceCollection tenantTags,
            Channel channel, CancellationToken cancellationToken)
        {
            if (tenantIds.None() && tenantTags.None())
            {
                return null!;
            }

            var projectId = project.Id.ToProjectId();

            // Candidates come from a cached full list of tenants for the project, not from a fresh
            // query.
            var allTenants = await tenantStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);

            // if the case of the tags does not match, we can convert it to the correct case to test against
            var tagsToTest = tenantTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t) ?? t).ToArray();
            // The matcher is given the explicit ids, the tags after mapping to canonical names,
            // and all candidate tenants; its result is then looked up by each tenant's id.
            var tagMatcher = new TenantTagMatcher(canonicalTagNameMapper);
            var tenantMatchResults = tagMatcher.MatchTenantsWithTags(tenantIds.ToArray(), tagsToTest.ToArray(), allTenants);

            // Three filters are applied in order: matched by id or tag; accepted by the channel's
            // tenant rule, tested against the tenant's tags, or any tenant when the channel is
            // null; and not disabled. Example: ids [T1] with tenants T1 and T2 keeps only T1, and
            // if T1 is disabled the empty result leads callers to log an error.
            var tenants = allTenants.Where(tenant => tenantMatchResults[tenant.Id.ToTenantId()].IsMatched)
                .Where(tenant =>
                    channel == null ||
                    channel.AppliesToTenant(tagTesterFactory.TenantTagTesterFor(TenantMapper.Map(tenant)))).Where(t => !t.IsDisabled).ToList();
            return tenants;
        }

        /// <summary>
        /// Builds a new release for the channel from the project's deployment settings and a git
        /// snapshot when relevant. It hands the release to the release factory under the system
        /// user, then publishes the release-created notifications.
        /// </summary>
        async Task<Release> CreateRelease(ProjectReference projectReference,
            DeploymentSettings settings,
            Channel? channel, 
            ProjectTrigger trigger,
            CancellationToken cancellationToken)
        {
            var project = projectReference.Project;
            
            // Six fields are copied from the project's deployment settings into the settings
            // stored on the release.
            var releaseDeploymentSettings = new ReleaseDeploymentSettings
            {
                ConnectivityPolicy = settings.ConnectivityPolicy,
                VersioningStrategy = settings.VersioningStrategy,
                DeploymentChangesTemplate = settings.DeploymentChangesTemplate,
                DefaultGuidedFailureMode = settings.DefaultGuidedFailureMode,
                DefaultToSkipIfAlreadyInstalled = settings.DefaultToSkipIfAlreadyInstalled,
                ForcePackageDownload = settings.ForcePackageDownload
            };

            // Worked out before the release is constructed, because the snapshot reference is a
            // constructor argument; it is null for projects not stored in git.
            var versionControlReference = await this.ReleaseVersionControlReference(project, trigger, cancellationToken);
            
            var id = await queryExecutor.AllocateIdAsync<Release, ReleaseId>(cancellationToken); 
            // The version is left null at construction; the release is then passed to
            // FillAndCreateRelease, and callers read the Version only after that call.
            var release = new Release(id,
                spacePartition.Value.GetSpaceId<Release>(),
                project.Id.ToProjectId(),
                channel.Id.ToChannelId(),
                version: null,
                releaseDeploymentSettings,
                clock.GetLocalTime(),
                settings.ReleaseNotesTemplate,
                versionControlReference);

            // The release is created as the built-in system user, with an authentication source
            // labelled "Processing Scheduled Triggers"; this principal also supplies the user id
            // in the created event.
            var userPrincipal =
                await octopusPrincipalLoader.GetPrincipalForUser(User.SystemUser, AuthenticationSourceDescriptor.None("Processing Scheduled Triggers"), cancellationToken);
            await releaseCreationFactory.FillAndCreateRelease(queryExecutor, projectReference, release, cancellationToken, userPrincipal);

            // Notifications go out only after FillAndCreateRelease has returned, so a failure
            // during creation publishes nothing.
            await PublishReleaseCreatedEvents(release, trigger, project, userPrincipal, cancellationToken);

            return release;
        }

        /// <summary>
        /// Sends three notices in order: a Created ReleaseEvent through the mediator, then a
        /// ReleaseCreatedEventV2 carrying space, project, release id, version and user id. Last, an
        /// audit event is stored that reads "&lt;project&gt; release &lt;version&gt; was created by
        /// scheduled project trigger &lt;trigger&gt;". If an earlier publish throws, the later ones
        /// are not sent.
        /// </summary>
        async Task PublishReleaseCreatedEvents(Release newRelease, ProjectTrigger trigger, Project project,
            OctopusPrincipal octopusPrincipal, CancellationToken cancellationToken)
        {
            await mediator.Publish(new ReleaseEvent(ReleaseEventType.Created, newRelease.Id), cancellationToken);
            
            var @event = new ReleaseCreatedEventV2(newRelease.SpaceId, newRelease.ProjectId, newRelease.Id, newRelease.Version, octopusPrincipal.Id.ToUserId());
            await mediator.Publish(@event, cancellationToken);

            var newEvent = Event.Build(EventCategory.Created, newRelease.SpaceId)
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(newRelease.Version, newRelease.Id)
                .Append(" was created by scheduled project trigger ")
                .AppendReference(trigger.Name, trigger.Id)
                .ForModel(newRelease);
            await eventStore.StoreAsync(queryExecutor, newEvent, cancellationToken);
        }

        /// <summary>
        /// Returns the git ref and commit the release is pinned to, or null for projects whose
        /// persistence settings are not git based.
        /// </summary>
        async Task<SnapshotGitReference?> ReleaseVersionControlReference(Project project, ProjectTrigger trigger, CancellationToken cancellationToken)
        {
            if (project.PersistenceSettings is not GitPersistenceSettings)
            {
                return null;
            }

            // Casts to DeployNewReleaseAction, so this is only valid on the new-release path;
            // CreateRelease is only called from DeployNewRelease.
            var triggerActionReference = ((DeployNewReleaseAction) trigger.Action).VersionControlReference;
            // When the action already names a commit, that ref and commit are used as given and
            // the repository is not contacted.
            if (triggerActionReference.GitCommit != null)
            {
                return new SnapshotGitReference
                {
                    GitRef = triggerActionReference.GitRef, GitCommit = triggerActionReference.GitCommit
                };
            }

            // Otherwise the repository for the project's git settings is obtained, its references
            // are invalidated, and only then is the ref resolved. The resolved reference name and
            // target commit become the snapshot, fixing the release to the commit the ref pointed
            // to at that moment.
            var gitRepository = await gitRepositoryFactory.GetOrCreate(project.PersistenceSettings as GitPersistenceSettings, cancellationToken);
            await gitRepository.InvalidateReferences(cancellationToken);
            var repositoryReference = await gitRepository.ResolveGitRef(triggerActionReference.GitRef, cancellationToken);
            
            return new SnapshotGitReference
            {
                GitRef = repositoryReference.Reference.Value, GitCommit = repositoryReference.Target.Value
            };
        }

        /// <summary>
        /// Builds a deployment of one release to one environment, for one tenant or none, with
        /// injected variables, and passes it to the deployment factory. The returned object is the
        /// one constructed here, whose SpaceId and Id callers use for the task log links.
        /// </summary>
        async Task<Deployment> CreateDeployment(Project project, Release release, StaticDeploymentEnvironment destinationEnvironment,
            Tenant? tenant, IReadOnlyDictionary<string, string>? variablesToInject,
            CancellationToken cancellationToken)
        {
            // Checked before an id is allocated, so a cancelled task stops queuing; inside the
            // tenant loops this takes effect between tenants.
            cancellationToken.ThrowIfCancellationRequested();
            
            var id = await queryExecutor.AllocateIdAsync<Deployment, DeploymentId>(cancellationToken);
            var deployment = new Deployment(id,
                project, release,
                destinationEnvironment,
                tenant);

            // Every injected variable becomes a non-sensitive declaration scoped to the Task field
            // with the value "True". Select is called directly on the dictionary, and callers in
            // this class always pass the result of GetVariablesToInject.
            var variablesToPass = variablesToInject.Select(v => new VariableDeclaration(
                name: v.Key,
                value: v.Value,
                isSensitive: false,
                scope: new ScopeSpecification(ScopeField.Task, new ScopeValue(true.ToString()))));

            // The system user and the current local time are recorded on the deployment. The same
            // dictionary is also wrapped as a prompted-value provider keyed by variable name, so
            // the injected values are offered both as declarations and as prompted values.
            await deploymentFactory.CreateDeployment(queryExecutor, deployment, User.SystemUser, clock.GetLocalTime(), default, lifecycleProgressionEvaluator,
                lifecycleService,
                deploymentSummaryService,
                variablesToPass,
                new OverridenValuesPromptedVariableValueProvider(variablesToInject, v => v.Name),
                true,
                null,
                cancellationToken);
            return deployment;
        }
        
        /// <summary>
        /// Builds the link to the trigger's page in its space from the project id and trigger id;
        /// it is used only in the opening task log line.
        /// </summary>
        string ResolveProjectTriggerWebUrl(ProjectTrigger trigger) => 
            UrlTemplate.Resolve(Route.Web.ForSpace(trigger.SpaceId).ProjectScheduledTriggers.Show, new { trigger.ProjectId, trigger.Id });
    }
}
