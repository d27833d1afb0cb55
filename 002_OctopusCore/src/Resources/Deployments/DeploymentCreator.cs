/*
 * Turns a DeploymentResource into a Deployment and hands it to the deployment factory in three
 * variants: a normal deployment, a child deployment under a parent server task, and a deployment
 * that overrides named freezes. The normal path reads the release and project, validates the
 * schedule and license, loads the current principal's user, maps the resource, then calls the
 * factory. The freeze path adds the freezes to a shared ignore list before running the normal
 * path, then records an override afterwards. Child deployments skip those checks and take the
 * queue time, user and prompted values from the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Variables;


namespace Octopus.Core.Resources.Deployments
{
    public class DeploymentCreator : IDeploymentCreator
    {
        readonly IDeploymentFactory deploymentFactory;
        /// <summary>
        /// The evaluator, lifecycle service and summary service are never called in this class;
        /// they are only forwarded to the factory on every create.
        /// </summary>
        readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        readonly ILifecycleService lifecycleService;
        readonly IDeploymentSummaryService deploymentSummaryService;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        readonly IReadOnlyDocumentStore<User, UserId> userStore;
        readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezeStore;
        readonly IDocumentStore<DeploymentFreezeOverride, DeploymentFreezeOverrideId> deploymentFreezeOverrideStore;
        readonly IIdAllocator idAllocator;
        readonly IScheduleValidator scheduleValidator;
        readonly ICachedLicenseChecker cachedLicenseChecker;
        /// <summary>
        /// The acting principal, whose Id selects the user recorded on normal deployments and on
        /// freeze overrides.
        /// </summary>
        readonly IOctopusPrincipalInternal octopusPrincipal;
        /// <summary>
        /// Shared ignore list. CreateDeploymentOverridingFreezes adds freeze ids to it before the
        /// deployment is created.
        /// </summary>
        readonly IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes;
        readonly IPriorityTaskLicenseChecker priorityTaskLicenseChecker;
        readonly  DeploymentTargetTagSelectionFeatureToggle deploymentTargetTagSelectionFeatureToggle;

        public DeploymentCreator(IDeploymentFactory deploymentFactory,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
            ILifecycleService lifecycleService,
            IDeploymentSummaryService deploymentSummaryService,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore, IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore, IReadOnlyDocumentStore<Tenant, string> tenantStore,
            IReadOnlyDocumentStore<User, UserId> userStore,
            IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezeStore,
            IDocumentStore<DeploymentFreezeOverride, DeploymentFreezeOverrideId> deploymentFreezeOverrideStore,
            IIdAllocator idAllocator,
            IScheduleValidator scheduleValidator,
            ICachedLicenseChecker cachedLicenseChecker,
            IOctopusPrincipalInternal octopusPrincipal,
            IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes,
            IPriorityTaskLicenseChecker priorityTaskLicenseChecker,
            DeploymentTargetTagSelectionFeatureToggle deploymentTargetTagSelectionFeatureToggle)
        {
            this.deploymentFactory = deploymentFactory;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.projectStore = projectStore;
            this.releaseStore = releaseStore;
            this.deploymentEnvironmentStore = deploymentEnvironmentStore;
            this.tenantStore = tenantStore;
            this.idAllocator = idAllocator;
            this.scheduleValidator = scheduleValidator;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.octopusPrincipal = octopusPrincipal;
            this.userStore = userStore;
            this.freezeStore = freezeStore;
            this.deploymentFreezeOverrideStore = deploymentFreezeOverrideStore;
            this.shouldIgnoreDeploymentFreezes = shouldIgnoreDeploymentFreezes;
            this.priorityTaskLicenseChecker = priorityTaskLicenseChecker;
            this.deploymentTargetTagSelectionFeatureToggle = deploymentTargetTagSelectionFeatureToggle;
        }

        /// <summary>
        /// Full path for a single deployment. It returns the same Deployment instance that was
        /// mapped here and passed to the factory.
        /// </summary>
        public async Task<Deployment> CreateDeployment(DeploymentResource resource,
            IOctopusQueryExecutor executorAsPrincipal,
            CancellationToken cancellationToken,
            IEnumerable<VariableDeclaration>? additionalVariables = null,
            string? batchId = null)
        {
            // Runs before any schedule, license or mapping work, so failing to read the release or
            // project stops the request early.
            await CheckPermissions(resource.ReleaseId, cancellationToken);
            // Schedule and license failures throw DomainException outside the try block, so the
            // catch below never handles them.
            var (queueTime, isScheduledDeployment) = ValidateSchedule(resource);

            CheckLicense(resource);

            try
            {
                // The deployment is created on behalf of the user behind the current principal,
                // not a caller-supplied user.
                var user = await userStore.GetAsync(octopusPrincipal.Id.ToUserId(), cancellationToken);
                var deployment = await MapFromResource(resource, cancellationToken);

                await deploymentFactory.CreateDeployment(
                    executorAsPrincipal,
                    deployment,
                    user,
                    queueTime,
                    resource.QueueTimeExpiry,
                    lifecycleProgressionEvaluator,
                    lifecycleService,
                    deploymentSummaryService,
                    additionalVariables,
                    new OverridenValuesPromptedVariableValueProvider(resource.FormValues,
                        variable => variable.Id),
                    isScheduledDeployment,
                    batchId,
                    cancellationToken);

                return deployment;
            }
            catch (DeploymentCreationFailedException ex)
            {
                // Only factory creation failures are rewrapped as DomainException, with the
                // original kept as the inner exception; other exceptions pass through unchanged.
                throw new DomainException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Child deployment under an existing server task. Unlike CreateDeployment, it does no
        /// permission, schedule or license check and converts no exceptions; the caller supplies
        /// the queue time, scheduled flag, user and prompted value provider.
        /// </summary>
        public async Task<Deployment>
            CreateChildDeployment(ServerTaskId parentServerTaskId,
                DeploymentResource resource,
                DateTimeOffset queueTime,
                bool isScheduledDeployment,
                IOctopusQueryExecutor executorAsPrincipal,
                User user,
                IPromptedVariableValueProvider promptedVariableValueProvider,
                CancellationToken cancellationToken,
                IEnumerable<VariableDeclaration>? additionalVariables = null,
                ExternalServerTaskId? externalId = null)
        {
            // Mapping still applies the environment, tenant and target-tag rules, and it allocates
            // a new deployment id.
            var deployment = await MapFromResource(resource, cancellationToken);

            await deploymentFactory.CreateChildDeployment(
                parentServerTaskId,
                executorAsPrincipal,
                deployment,
                user,
                queueTime,
                resource.QueueTimeExpiry,
                lifecycleProgressionEvaluator,
                lifecycleService,
                deploymentSummaryService,
                additionalVariables,
                promptedVariableValueProvider,
                isScheduledDeployment,
                externalId,
                cancellationToken);

            return deployment;
        }

        /// <summary>
        /// Creates a deployment while bypassing the given freezes, then stores a
        /// ManualDeploymentFreezeOverride that records them, the deployment, the acting user and
        /// the reason.
        /// </summary>
        public async Task<Deployment> CreateDeploymentOverridingFreezes(DeploymentResource resource,
            IReadOnlyCollection<DeploymentFreezeId> freezeIds,
            string? reason,
            IOctopusQueryExecutor executorAsPrincipal,
            CancellationToken cancellationToken,
            IEnumerable<VariableDeclaration>? additionalVariables = null,
            string? batchId = null)
        {
            var freezesToOverride = await freezeStore.GetManyAsync(freezeIds, cancellationToken);

            // Throws when the lookup returns nothing, for example when the id list is empty, so an
            // override always names at least one freeze.
            if (freezesToOverride.None())
            {
                throw new DomainException("Unable to override freezes, no valid freezes were specified");
            }

            // The ids must be on the ignore list before CreateDeployment runs so that they apply
            // during creation. Only ids of freezes actually loaded are added.
            shouldIgnoreDeploymentFreezes.Ignore.AddRange(freezesToOverride.Select(freeze => freeze.Id));

            // Goes through the full normal path, including permission, schedule and license
            // checks. If it throws, no override record is written.
            var deployment = await CreateDeployment(resource, executorAsPrincipal, cancellationToken, additionalVariables, batchId);

            if (deployment.Id is null)
            {
                throw new NullReferenceException("deploymentId should not be null");
            }

            // The override id is allocated only after the deployment exists, so a failed creation
            // allocates no override id.
            var id = await deploymentFreezeOverrideStore.AllocateId(cancellationToken);
            var onBehalfOf = await userStore.GetAsync(octopusPrincipal.Id.ToUserId(), cancellationToken);
            // The acting user is read again here, separately from the read inside
            // CreateDeployment.
            var freezeOverride = new ManualDeploymentFreezeOverride(id, deployment, freezesToOverride, onBehalfOf, reason);

            await deploymentFreezeOverrideStore.Add(freezeOverride, cancellationToken);

            return deployment;
        }

        /// <summary>
        /// Builds an unsaved Deployment from the resource after enforcing environment, tenant and
        /// target-tag rules. Each rule throws DomainException.
        /// </summary>
        async Task<Deployment> MapFromResource(DeploymentResource resource, CancellationToken cancellationToken)
        {
            var release = await releaseStore.GetAsync(resource.ReleaseId, cancellationToken);
            // The project comes from the release's ProjectId, not from any project field on the
            // resource.
            var project = await projectStore.GetAsync(release.ProjectId.Value, cancellationToken);
            var env = await deploymentEnvironmentStore.GetAsync(resource.EnvironmentId.Value, cancellationToken);
            // A null TenantId means an untenanted deployment, and the tenant store is not queried.
            var tenant = resource.TenantId == null ? null : await tenantStore.GetAsync(resource.TenantId.Value, cancellationToken);

            if (env.Type is DeploymentEnvironmentType.Parent)
            {
                throw new DomainException("Deployments cannot be made to parent environments.");
            }

            // For example, a tenanted request to an ephemeral environment is rejected, while the
            // same request without a tenant proceeds.
            if (env.Type is DeploymentEnvironmentType.Ephemeral && tenant != null)
            {
                throw new DomainException("Tenanted deployments cannot be made to ephemeral environments.");
            }

            // A null or empty tag list short-circuits, so the feature toggle is only queried when
            // tags were actually requested.
            if (resource.SpecificTargetTagIds?.Any() == true && !await deploymentTargetTagSelectionFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new DomainException("Target tag selection is not available. This feature is currently disabled.");
            }

            // The id is allocated only after all rules pass, so a rejected request consumes no
            // deployment id.
            var deployment = new Deployment(await idAllocator.AllocateIdAsync<Deployment, DeploymentId>(cancellationToken), project, release, env, tenant)
            {
                Comments = resource.Comments,
                SkipActions = resource.SkipActions,
                ForcePackageDownload = resource.ForcePackageDownload,
                ForcePackageRedeployment = resource.ForcePackageRedeployment,
                DeployedToMachineIds = new CalvaDor.MessageContracts.ReferenceCollection(resource.DeployedToMachineIds),
                UseGuidedFailure = resource.UseGuidedFailure,
                ChangeRequestSettings = resource.ChangeRequestSettings,
                FailTargetDiscovery = resource.FailTargetDiscovery,
            };
            // Target selection, priority and debug mode are set through methods rather than the
            // initialiser.
            deployment.ChangeTargetSelection(resource.SpecificMachineIds, resource.ExcludedMachineIds, resource.SpecificTargetTagIds);
            deployment.ChangePriority(resource.Priority);
            deployment.ChangeDebugMode(resource.DebugMode);
            return deployment;
        }

        /// <summary>
        /// Loads the release and then its project without using either result; the check rests
        /// entirely on these two store reads.
        /// </summary>
        async Task CheckPermissions(CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId releaseId, CancellationToken cancellationToken)
        {
            var release = await releaseStore.GetAsync(releaseId, cancellationToken);
            await projectStore.GetAsync(release.ProjectId.Value, cancellationToken);
        }

        (DateTimeOffset queueTime, bool IsScheduled) ValidateSchedule(DeploymentResource resource)
        {
            // Returns the validated queue time and whether the deployment is scheduled; an invalid
            // schedule throws DomainException carrying the validator's message.
            var result = scheduleValidator.ValidateSchedule(resource.QueueTime, resource.QueueTimeExpiry,
                new DeploymentScheduleErrors());
            if (!result.IsValid)
            {
                throw new DomainException(result.ErrorMessage);
            }

            return (result.QueueTime, result.IsScheduled);
        }

        /// <summary>
        /// Checks overall license compliance first, then runs the priority task check against the
        /// resource.
        /// </summary>
        void CheckLicense(DeploymentResource resource)
        {
            var result = cachedLicenseChecker.CheckCurrentLicense();
            if (!result.IsCompliant)
            {
                // The message leaves out the non-compliance reason.
                throw new DomainException(result.GetComplianceSummaryMessage(includeNonComplianceReason: false));
            }

            priorityTaskLicenseChecker.Check(resource);
        }
    }
}
