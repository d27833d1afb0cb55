/*
 * Turns a child-deployment request into a created deployment, or into an event that says why no
 * deployment was created. CreateDeployment first calls CheckIfShouldBeDeployed. That method loads
 * the project, environment, release and optional tenant, decides the tenanted mode, and asks the
 * deploy checker whether the release should go out. If it produces an outcome early, that outcome
 * is returned unchanged. Otherwise the deploying user and principal are resolved and the
 * deployment is created in its own unit of work. When a tenant is downgraded to an untenanted
 * deployment, a cluster-wide mutex is taken during the check and stays held, through the
 * disposable check result, until CreateDeployment finishes.
 */
using System;
using System.Linq;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Deployments;
using Octopus.Core.Routes;
using Octopus.Core.Security;
using Octopus.Core.Threading;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Variables;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Time;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested
{
    public class CreateAChildDeploymentService : ICreateAChildDeploymentService
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        /// <summary>
        /// Serialises the should-we-deploy check for tenants that collapse to an untenanted
        /// deployment of the same environment, project and version.
        /// </summary>
        readonly IThrottledClusterWideMutex throttledClusterWideMutex;
        /// <summary>
        /// Used as the principal when the deploying user is the system user, instead of loading one
        /// through principalLoader.
        /// </summary>
        readonly IOctopusPrincipalInternal octopusPrincipalInternal;
        readonly IOctopusPrincipalLoader principalLoader;
        readonly IClock clock;
        /// <summary>
        /// Decides from the deployment condition, version, project, environment and tenant whether
        /// a deployment is needed, already running, or refused with a reason.
        /// </summary>
        readonly IShouldWeDeployChecker shouldWeDeployChecker;

        public CreateAChildDeploymentService(IUnitOfWorkExecutor unitOfWorkExecutor,
            IThrottledClusterWideMutex throttledClusterWideMutex,
            IOctopusPrincipalInternal octopusPrincipalInternal,
            IOctopusPrincipalLoader principalLoader,
            IClock clock,
            IShouldWeDeployChecker shouldWeDeployChecker)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.throttledClusterWideMutex = throttledClusterWideMutex;
            this.octopusPrincipalInternal = octopusPrincipalInternal;
            this.principalLoader = principalLoader;
            this.clock = clock;
            this.shouldWeDeployChecker = shouldWeDeployChecker;
        }

        /// <summary>
        /// Any early outcome (skip, failure, refusal, or an already running deployment) is returned
        /// without creating anything. The using declaration disposes the check result when this
        /// method returns or throws. That releases any mutex taken during the check, so the lock
        /// covers the deployment creation below as well.
        /// </summary>
        public async Task<IChildDeploymentCreationOutcomeServiceBusEvent> CreateDeployment(CreateChildDeploymentCommand message,
            CancellationToken cancellationToken)
        {
            using var deploymentCheckResult = await CheckIfShouldBeDeployed(message, cancellationToken);
            if (deploymentCheckResult.NotDeployingMessage != null)
                return deploymentCheckResult.NotDeployingMessage;

            var release = deploymentCheckResult.Release;
            var releaseDescription = deploymentCheckResult.Description;

            // The mapped variables are split two ways. Raw values go to the prompted-variable
            // provider, keyed by variable name. Scoped declarations are passed to the creator as a
            // separate argument.
            var variableResults = MapFromDeployReleaseVariablesDtoToDeployReleaseVariables.Map(message.Variables);
            var variablesToInject = variableResults.GetRawVariablesToInject();
            var scopedVariablesToInject = variableResults.GetScopedVariableDeclarations();

            // TenantId comes from the check result, not the message, so it is null when the check
            // downgraded a tenanted request to an untenanted deployment. SkipActions always starts
            // empty.
            var deploymentResource = new DeploymentResource
            {
                ReleaseId = release.Id,
                EnvironmentId = message.PropagatedParameters.EnvironmentId,
                TenantId = deploymentCheckResult.TenantId,
                ForcePackageDownload = message.PropagatedParameters.ForcePackageDownload,
                ForcePackageRedeployment = message.PropagatedParameters.ForcePackageRedeployment,
                FailTargetDiscovery = message.PropagatedParameters.FailTargetDiscovery,
                DebugMode = message.PropagatedParameters.DebugMode,
                SkipActions = new ReferenceCollection(),
                SpecificMachineIds = message.PropagatedParameters.SpecificMachineIds.ToReferenceCollection(),
                ExcludedMachineIds = message.PropagatedParameters.ExcludedMachineIds.ToReferenceCollection(),
                UseGuidedFailure = message.PropagatedParameters.UseGuidedFailure,
                SpaceId = release.SpaceId
            };

            var user = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, User>(async (queryExecutor, ct) =>
            {
                // The system user is matched by a case-insensitive id comparison and returned
                // directly. Any other id is loaded from storage through LoadRequiredAsync.
                if (message.PropagatedParameters.DeployedById.Equals(User.SystemUser.Id.Value,
                        StringComparison.OrdinalIgnoreCase))
                    return User.SystemUser;

                return await queryExecutor.LoadRequiredAsync<User, UserId>(
                    message.PropagatedParameters.DeployedById.ToUserId(), ct);
            }, cancellationToken);

            // The system user runs under the internal principal. Other users get a principal
            // loaded for them, with an authentication source that names this service.
            var principal = user.Id.Equals(User.SystemUser.Id)
                ? octopusPrincipalInternal
                : await principalLoader.GetPrincipalForUser(user,
                    AuthenticationSourceDescriptor.None($"{nameof(CreateAChildDeploymentService)}"),
                    cancellationToken);

            // The query executor is handed to the creator bound via As to the resolved principal.
            // The creation time comes from the injected clock, and the message's ExternalId and
            // parent task id are passed through.
            var deployment = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDeploymentCreator, Deployment>(
                async (queryExecutor, deploymentCreator, ct) =>
                {
                    return await deploymentCreator.CreateChildDeployment(
                        message.ParentServerTaskId,
                        deploymentResource,
                        clock.GetUtcTime(),
                        false,
                        queryExecutor.As(principal),
                        user,
                        new OverridenValuesPromptedVariableValueProvider(variablesToInject, v => v.Name),
                        ct,
                        scopedVariablesToInject,
                        message.ExternalId);
                }, cancellationToken);

            // On success the event carries the new deployment's space, task id, id and web URL,
            // together with the release description and any deployment-mode log message built
            // during the check.
            return new ChildDeploymentCreatedServiceBusEvent(
                message.ExternalId,
                deployment.SpaceId,
                message.ParentServerTaskId,
                deployment.TaskId.ToServerTaskId(),
                deployment.Id,
                releaseDescription,
                WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id), deploymentCheckResult.DeploymentModeLogMessage);
        }

        /// <summary>
        /// The project, environment and release are each loaded in a separate unit of work before
        /// any decision is made. The release lookup needs the loaded project's id. The returned
        /// result may own a mutex handle, and the caller must dispose it.
        /// </summary>
        async Task<CheckIfShouldBeDeployedResult> CheckIfShouldBeDeployed(CreateChildDeploymentCommand message,
            CancellationToken cancellationToken)
        {
            var projectId = message.Variables.ProjectId;

            var version = message.Variables.PackageVersion;

            var project = await GetProjectById(projectId, cancellationToken);
            var environment = await GetEnvironmentById(message.PropagatedParameters.EnvironmentId, cancellationToken);
            var release = await GetReleaseFromProjectAndVersion(project, version, cancellationToken);
            var tenantId = message.PropagatedParameters.TenantId;

            // The description is reused in the outcome events. For example, release 1.2.0 of
            // project Web gives "release 1.2.0 of project 'Web'".
            var result = new CheckIfShouldBeDeployedResultBuilder(release,
                $"release {release.Version} of project '{project.Name}'", tenantId);
            // The key has no tenant in it, so every tenant downgraded for the same environment,
            // project and version contends for one lock. For example, Environments-1, Projects-2
            // and version 1.0.0 give "/Environments-1/Projects-2/1.0.0".
            var startingMutexKey =
                $"/{message.PropagatedParameters.EnvironmentId}/{project.Id}/{version}";

            // If we are deploying a tenanted deployment (or deploying a tenanted project) we
            // need to ensure only one tenant deployment happens at once. Otherwise, two tenants
            // might see the same release is not deployed, and queue the same release.
            var shouldAcquireTenantedDeploymentMutex = false;

            // Check tenanted deployment mode
            var tenant = tenantId == null ? null : await GetTenantById(tenantId, cancellationToken);
            // With no tenant id there is nothing to classify, so the result is untenanted with no
            // log message, and no mutex is taken later.
            var deploymentModeResult = tenant == null
                ? DetermineTenantedDeploymentModeResult.Untenanted()
                : DetermineTenantedDeploymentMode(project, tenant, environment);

            // A skip ends the check with a skipped event. No mutex is held yet, so nothing needs
            // releasing.
            if (deploymentModeResult.IsSkip)
            {
                return result.WithNotDeployingMessage(new ChildDeploymentSkippedServiceBusEvent(
                    message.ExternalId, message.SpaceId, message.ParentServerTaskId,
                    deploymentModeResult.LogMessage ?? string.Empty)).Build();
            }

            // An unrecognised tenanted deployment mode is reported as a creation failure, with a
            // fallback text when no message was supplied.
            if (deploymentModeResult.IsUnknown)
            {
                return result.WithNotDeployingMessage(new ChildDeploymentCreationFailedServiceBusEvent(
                    message.ExternalId, message.SpaceId, message.ParentServerTaskId,
                    deploymentModeResult.LogMessage ?? "Unknown deployment mode")).Build();
            }
            
            // A non-blank log message reaches this point only when a TenantedOrUntenanted project
            // falls back to untenanted for a tenant that is not connected. That is the only mode
            // result that both carries a message and continues.
            if (!string.IsNullOrWhiteSpace(deploymentModeResult.LogMessage))
            {
                result = result.WithDeploymentModeLogMessage(deploymentModeResult.LogMessage);
            }

            // If we determined this would be an untenanted deployment, clear the tenant ID
            if (tenantId != null && deploymentModeResult.IsUntenanted)
            {
                // Clearing the local tenant id makes the deploy checker look for an untenanted
                // deployment. Clearing it on the builder makes the created deployment untenanted
                // too. Both are needed so that the check and the creation agree.
                shouldAcquireTenantedDeploymentMutex = true;
                tenantId = null;
                result.ClearTenantId();
            }

            IDisposable? mutexDisposer = null;
            if (shouldAcquireTenantedDeploymentMutex)
            {
                // The mutex is acquired before the checker runs. Two tenants that both resolve to
                // untenanted therefore cannot both see the release as undeployed and both queue
                // it.
                mutexDisposer = await throttledClusterWideMutex.AcquireAsync(
                    $"Child deployment check: {startingMutexKey}",
                    "Another tenanted deployment is running this",
                    cancellationToken);
            }

            // From here on, the mutex handle belongs either to the returned result or to the catch
            // block. This ensures a failed check never leaves the lock held.
            try
            {
                // Check if we should deploy
                var deploymentCondition =
                    new DeployRelease.DeploymentCondition(message.Variables.DeploymentCondition);
                var shouldDeployResult = await shouldWeDeployChecker.CheckIfWeShouldDeploy(
                    deploymentCondition,
                    version,
                    project,
                    message.PropagatedParameters.EnvironmentId,
                    tenantId,
                    message.ExternalId,
                    cancellationToken);

                if (!shouldDeployResult.ShouldDeploy)
                {
                    // When a matching deployment is already in progress, the parent receives a
                    // created event that points at that existing deployment and task. The parent
                    // sees the same shape as a fresh creation, and no duplicate is queued.
                    if (shouldDeployResult.InProgress)
                    {
                        result = result.WithNotDeployingMessage(new ChildDeploymentCreatedServiceBusEvent(
                            message.ExternalId, message.SpaceId, message.ParentServerTaskId,
                            shouldDeployResult.InProgressDeployment.ServerTaskId,
                            shouldDeployResult.InProgressDeployment.DeploymentId,
                            result.Description,
                            WebUrlResolver.ResolveDeploymentWebUrl(message.SpaceId, shouldDeployResult.InProgressDeployment.DeploymentId), result.DeploymentModeLogMessage));
                    }
                    else
                    {
                        // Otherwise the checker declined, and its reason, or an empty string, is
                        // sent back as a should-not-be-deployed event.
                        result = result.WithNotDeployingMessage(new ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent(
                            message.ExternalId, message.SpaceId, message.ParentServerTaskId,
                            shouldDeployResult.Reason ?? string.Empty));
                    }
                }

                // Ownership of the mutex passes to the result here, including on not-deploying
                // paths, where the caller's using declaration releases it.
                return result.Build(mutexDisposer);
            }
            catch
            {
                // Releases the lock if the checker or event building throws before ownership has
                // passed to a result.
                mutexDisposer?.Dispose();
                throw;
            }
        }

        // Data access methods

        async Task<Project> GetProjectById(string projectId, CancellationToken cancellationToken)
        {
            // Each lookup opens its own unit of work and loads the entity through
            // LoadRequiredAsync using the raw id string.
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, Project>(
                async (queryExecutor, ct) => await queryExecutor.LoadRequiredAsync<Project>(projectId, ct),
                cancellationToken);
        }

        async Task<Tenant> GetTenantById(TenantId tenantId, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, Tenant>(
                async (queryExecutor, ct) => await queryExecutor.LoadRequiredAsync<Tenant>(tenantId.Value, ct),
                cancellationToken);
        }

        async Task<DeploymentEnvironmentBase> GetEnvironmentById(DeploymentEnvironmentId environmentId,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, DeploymentEnvironmentBase>(
                async (queryExecutor, ct) =>
                    await queryExecutor.LoadRequiredAsync<DeploymentEnvironmentBase>(environmentId.Value, ct),
                cancellationToken);
        }

        async Task<Release> GetReleaseFromProjectAndVersion(Project project, string version,
            CancellationToken cancellationToken)
        {
            // Takes the first release whose version string exactly equals the requested version
            // within this project. If there is no match, a plain Exception naming the version is
            // thrown.
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, Release>(async (queryExecutor, ct) =>
                {
                    var release = await queryExecutor.Query<Release>()
                        .Where(r => r.Version == version && r.ProjectId == project.Id.ToProjectId())
                        .FirstOrDefaultAsync(ct);

                    if (release == null)
                        throw new Exception($"Unable to load {nameof(Release)} with version {version}");

                    return release;
                },
                cancellationToken);
        }

        // Business logic methods

        static DetermineTenantedDeploymentModeResult DetermineTenantedDeploymentMode(
            Project project, Tenant tenant, DeploymentEnvironmentBase environment)
        {
            // If project config is not set up for tenanted deployments,
            // it is untenanted, regardless of the tenancy mode
            if (!project.CanPerformTenantedDeployments())
            {
                // A project that cannot perform tenanted deployments is treated as untenanted with
                // no log message, whatever its tenanted deployment mode.
                return DetermineTenantedDeploymentModeResult.Untenanted();
            }

            // It is a tenanted deployment if the tenant is tenanted to the project and environment
            if (tenant.IsConnected(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId()))
            {
                // A tenant connected to this project and environment gives a tenanted deployment,
                // again without a log message.
                return DetermineTenantedDeploymentModeResult.Tenanted();
            }

            // If we have reached here, we know that:
            // 1. The project is _capable_ of tenanted deployments 
            // 2. The project is _not_ tenanted for this tenanted and environment
            //
            // The tenanted deployment mode determines how the above information is used.

            switch (project.TenantedDeploymentMode)
            {
                // A project that allows both modes deploys untenanted for a tenant that is not
                // connected, and explains this in the log message.
                case TenantedDeploymentMode.TenantedOrUntenanted:
                    return DetermineTenantedDeploymentModeResult.Untenanted(
                        $"Project will be deployed untenanted, as tenant '{tenant.Name}' is not connected to environment '{environment.Name}' for project '{project.Name}'");
                // A tenanted-only project cannot deploy for a tenant that is not connected, so the
                // child deployment is skipped.
                case TenantedDeploymentMode.Tenanted:
                    return DetermineTenantedDeploymentModeResult.Skip(
                        $"Skipped, as tenant '{tenant.Name}' is not connected to environment '{environment.Name}' for project '{project.Name}'");
            }

            // Any other mode value reaches here, and CheckIfShouldBeDeployed turns it into a
            // creation-failed event.
            return DetermineTenantedDeploymentModeResult.Unknown(
                $"Unexpected tenanted deployment mode: {project.TenantedDeploymentMode}");
        }

        enum ProjectDeploymentMode
        {
            Unknown,
            Skip,
            Tenanted,
            Untenanted
        }
        
        /// <summary>
        /// The result of classifying tenancy. LogMessage is set for the TenantedOrUntenanted
        /// fallback, for Skip and for Unknown, and is null for plain Tenanted and Untenanted.
        /// </summary>
        private sealed record DetermineTenantedDeploymentModeResult(ProjectDeploymentMode DeploymentMode, string? LogMessage = null)
        {
            public static DetermineTenantedDeploymentModeResult Untenanted() => new(ProjectDeploymentMode.Untenanted);
            public static DetermineTenantedDeploymentModeResult Untenanted(string logMessage) => new(ProjectDeploymentMode.Untenanted, logMessage);
            public static DetermineTenantedDeploymentModeResult Tenanted() => new(ProjectDeploymentMode.Tenanted);
            public static DetermineTenantedDeploymentModeResult Skip(string logMessage)=> new(ProjectDeploymentMode.Skip, logMessage);
            public static DetermineTenantedDeploymentModeResult Unknown(string logMessage)=> new(ProjectDeploymentMode.Unknown, logMessage);
            public bool IsSkip => DeploymentMode == ProjectDeploymentMode.Skip;
            public bool IsTenanted => DeploymentMode == ProjectDeploymentMode.Tenanted;
            public bool IsUntenanted => DeploymentMode == ProjectDeploymentMode.Untenanted;
            public bool IsUnknown => DeploymentMode == ProjectDeploymentMode.Unknown;
        }

        /// <summary>
        /// Either NotDeployingMessage is set and CreateDeployment returns it, or it is null and a
        /// deployment is created. Dispose is implemented explicitly, and the using declaration in
        /// CreateDeployment calls it through IDisposable.
        /// </summary>
        private sealed record CheckIfShouldBeDeployedResult(
            Release Release,
            string Description,
            TenantId? TenantId,
            IChildDeploymentCreationOutcomeServiceBusEvent? NotDeployingMessage = null,
            string? DeploymentModeLogMessage = null,
            IDisposable? MutexDisposer = null) : IDisposable
        {
            /// <summary>
            /// Releases the mutex if one was passed to Build. Results without one dispose as a
            /// no-op.
            /// </summary>
            void IDisposable.Dispose()
            {
                MutexDisposer?.Dispose();
            }
        }

        /// <summary>
        /// A mutable accumulator for the check outcome. The With methods return the same instance,
        /// so reassigning the builder is harmless. Nothing is captured until Build is called, which
        /// lets ClearTenantId and later messages still take effect.
        /// </summary>
        sealed class CheckIfShouldBeDeployedResultBuilder
        {
            private Release release;
            private string description;
            private IChildDeploymentCreationOutcomeServiceBusEvent? notDeployingMessage;
            private string? deploymentModeLogMessage;
            private TenantId? tenantId;

            public CheckIfShouldBeDeployedResultBuilder(Release release, string description, TenantId? tenantId)
            {
                this.release = release;
                this.description = description;
                this.tenantId = tenantId;
            }

            /// <summary>
            /// Exposed so the in-progress event can reuse the description and log message before
            /// the result is built.
            /// </summary>
            public string Description => description;
            public string? DeploymentModeLogMessage => deploymentModeLogMessage;

            public CheckIfShouldBeDeployedResultBuilder WithNotDeployingMessage(
                IChildDeploymentCreationOutcomeServiceBusEvent message)
            {
                notDeployingMessage = message;
                return this;
            }

            public CheckIfShouldBeDeployedResultBuilder WithDeploymentModeLogMessage(
                string logMessage)
            {
                deploymentModeLogMessage = logMessage;
                return this;
            }

            public void ClearTenantId()
            {
                tenantId = null;
            }

            /// <summary>
            /// The mutex handle is supplied only at build time, so results built on the skip and
            /// unknown paths carry none.
            /// </summary>
            public CheckIfShouldBeDeployedResult Build(IDisposable? mutexDisposer = null)
            {
                return new CheckIfShouldBeDeployedResult(release,
                    description,
                    tenantId,
                    notDeployingMessage,
                    deploymentModeLogMessage,
                    mutexDisposer);
            }
        }
    }
}
