/*
 * Runs a bulk deployment task. In one unit of work it loads the stored bulk deployment record, the
 * user who requested it, and the tenants or environments that its remaining requests refer to. It
 * then creates each remaining deployment one at a time, under a principal built for that user.
 * Each request gets its own planned task log block named after its tenant or environment, and
 * requests that can't be resolved are skipped with a warning. After each successful creation the
 * stored record is reloaded and marked complete for that request, so a later retry sees only what
 * is left. The task fails only when nothing was created in this run and requests still remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects.BulkDeployment;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Deployments;
using Octopus.Core.Routes;
using Octopus.Core.Security;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using CalvaDor.Orchestration.ServerTasks;
using Octopus.Shared;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    [TaskController("BulkDeployment", typeof(BulkDeploymentTaskArguments))]
    public class BulkDeploymentTaskController : ITaskController
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly BulkDeploymentTaskArguments arguments;
        readonly ITaskLogFactory taskLogFactory;
        /// <summary>
        /// The task's main log; each per-deployment block is planned under it, and warnings about
        /// unresolvable requests go here.
        /// </summary>
        readonly ITaskLog taskLog;

        /// <summary>
        /// Supplies an executor scoped to a given principal, which here is the one loaded for the
        /// user who requested the bulk deployment.
        /// </summary>
        readonly IPrincipalScopedUnitOfWorkExecutorProvider principalScopedUnitOfWorkExecutorProvider;

        public BulkDeploymentTaskController(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            BulkDeploymentTaskArguments arguments,
            ITaskLogFactory taskLogFactory,
            ITaskLog taskLog,
            IPrincipalScopedUnitOfWorkExecutorProvider principalScopedUnitOfWorkExecutorProvider)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.arguments = arguments;
            this.taskLogFactory = taskLogFactory;
            this.taskLog = taskLog;
            this.principalScopedUnitOfWorkExecutorProvider = principalScopedUnitOfWorkExecutorProvider;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // Everything is loaded once, before any deployment is attempted; the tenant and
            // environment lookups cover only requests not yet completed.
            var (bulkDeployment, principal, tenants, environments) = await GetBulkDeploymentRelatedData(cancellationToken);

            if (bulkDeployment.SubsetOfDeploymentsBeingRetried)
            {
                taskLog.InfoFormat(
                    "Retrying creation of {0} out of {1} deployments",
                    bulkDeployment.NumberOfDeploymentsRemaining,
                    bulkDeployment.TotalRequestedDeployments);
            }

            // ToList forces the lazy iterator now, so every block is planned and every
            // unresolvable request is warned about, in request order, before the first deployment
            // starts.
            var bulkRequestedDeploymentsWithTaskLog = MapToBulkRequestedDeploymentsWithTaskLog(bulkDeployment, tenants, environments).ToList();

            // Counts only this run, so requests completed by an earlier run do not count.
            var anyDeploymentsSuccessfullyCreated = false;
            // One executor serves the whole loop, but each request goes through its own Execute
            // call, so the catch below isolates failures per request.
            var executor = principalScopedUnitOfWorkExecutorProvider.GetExecutor(principal);
            foreach (var (requestedDeployment, taskLogBlock) in bulkRequestedDeploymentsWithTaskLog)
            {
                // Release, project, skip actions, queue times, debug mode, guided failure, form
                // values and package flags come from the bulk record and are shared by every
                // request; environment, tenant and machine targeting come from the individual
                // request.
                var deploymentResource = new DeploymentResource
                {
                    ReleaseId = bulkDeployment.ReleaseId,
                    EnvironmentId = requestedDeployment.EnvironmentId,
                    ProjectId = bulkDeployment.ProjectId,
                    TenantId = requestedDeployment.TenantId,
                    SkipActions = bulkDeployment.SkipActions.ToReferenceCollection(),
                    QueueTime = bulkDeployment.QueueTime,
                    QueueTimeExpiry = bulkDeployment.QueueTimeExpiry,
                    ForcePackageDownload = bulkDeployment.ForcePackageDownload,
                    SpecificMachineIds = requestedDeployment.SpecificMachineIds.ToReferenceCollection(),
                    ExcludedMachineIds = requestedDeployment.ExcludedMachineIds.ToReferenceCollection(),
                    DebugMode = new DebugModeValue(bulkDeployment.DebugMode.ToString()),
                    UseGuidedFailure = bulkDeployment.UseGuidedFailure,
                    FormValues = bulkDeployment.FormValues,
                    ForcePackageRedeployment = bulkDeployment.ForcePackageRedeployment
                };

                try
                {
                    await executor.Execute(async (IOctopusQueryExecutor queryExecutor, IDeploymentCreator deploymentCreator, IDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore, IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezes, CancellationToken ct) =>
                    {
                        // Loads only the freezes that this request lists for overriding, and
                        // yields an empty collection when it lists none.
                        var overriddenDeploymentFreezes = await CheckDeploymentFreezeOverrides(requestedDeployment, freezes, ct);

                        Core.Model.Projects.Deployment deployment;
                        // Freezes are overridden only when at least one listed freeze was found
                        // and a reason is given; freeze ids without a reason fall through to plain
                        // creation.
                        if (overriddenDeploymentFreezes.Any() && requestedDeployment.OverrideReason != null)
                        {
                            taskLogBlock.Info($"Overriding deployment {"freeze".Plural(overriddenDeploymentFreezes.Count)} {overriddenDeploymentFreezes.Select(f => f.Name).ReadableJoin()}: {requestedDeployment.OverrideReason}.");
                            // The batch id ties every created deployment to this bulk deployment's
                            // id.
                            deployment = await deploymentCreator.CreateDeploymentOverridingFreezes(deploymentResource, overriddenDeploymentFreezes.Select(f => f.Id).ToList(), requestedDeployment.OverrideReason!, queryExecutor.As(principal), ct, batchId: bulkDeployment.Id.Value);
                        }
                        else
                        {
                            deployment = await deploymentCreator.CreateDeployment(deploymentResource, queryExecutor.As(principal), ct, batchId: bulkDeployment.Id.Value);
                        }
                        // Reloads the stored record instead of reusing the copy loaded at the
                        // start, so this write builds on the current stored state, including
                        // completions written in earlier iterations.
                        var bulkDeploymentAsUpdated = await bulkDeploymentDocumentStore.GetAsync(bulkDeployment.Id, ct);
                        bulkDeploymentAsUpdated.MarkCreationAsCompleteFor(requestedDeployment);
                        await bulkDeploymentDocumentStore.Update(bulkDeploymentAsUpdated, ct);
                        taskLogBlock.Info("Deployment successfully created. [View deployment](" + WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id) + ")");
                    }, cancellationToken);

                    // Set only once Execute has returned without throwing.
                    anyDeploymentsSuccessfullyCreated = true;
                }
                catch (Exception ex)
                {
                    // Any exception is logged to this request's block and swallowed, including a
                    // cancellation, so the remaining requests are still attempted.
                    taskLogBlock.Fatal("Deployment could not be created.");
                    taskLogBlock.Fatal(ex.Message);
                }
                finally
                {
                    // Every planned block is finished, whether creation succeeded or failed.
                    taskLogFactory.Finish(taskLogBlock);
                }
            }

            // Checks a fresh copy of the record. If everything failed or was skipped and requests
            // remain, the task fails. If nothing was left to create, for example a record with
            // zero remaining requests, the task ends without error.
            if (!anyDeploymentsSuccessfullyCreated && await AnyRemainingRequestedDeployments(cancellationToken))
            {
                throw new ControlledFailureException("No deployments successfully created.");
            }
        }

        /// <summary>
        /// Returns the freezes a request asks to override, or an empty collection when its freeze
        /// id list is null.
        /// </summary>
        async Task<IReadOnlyCollection<DeploymentFreeze>> CheckDeploymentFreezeOverrides(
            BulkRequestedDeployment requestedDeployment,
            IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezes,
            CancellationToken cancellationToken)
        {
            if (requestedDeployment.OverrideDeploymentFreezeIds is null)
                return [];

            return await freezes.GetManyAsync(requestedDeployment.OverrideDeploymentFreezeIds, cancellationToken);
        }

        async Task<(BulkDeployment bulkDeployment, OctopusPrincipal principal, IReadOnlyDictionary<string, Tenant> tenants, IReadOnlyDictionary<string, DeploymentEnvironmentBase> environments)> GetBulkDeploymentRelatedData(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (
                    IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore,
                    IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
                    IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
                    IReadOnlyDocumentStore<User, UserId> userDocumentStore,
                    IOctopusPrincipalLoader principalLoader,
                    CancellationToken ct) =>
                {
                    // The bulk deployment id comes from the task arguments.
                    var bulkDeployment = await bulkDeploymentDocumentStore.GetAsync(new BulkDeploymentId(arguments.BulkDeploymentId), ct);

                    var user = await userDocumentStore.GetAsync(bulkDeployment.UserId, ct);

                    // Both maps start empty, and only one of them is filled depending on whether
                    // the deployments are tenanted; the mapping step then looks names up in just
                    // that map.
                    IReadOnlyDictionary<string, Tenant> tenants = new Dictionary<string, Tenant>();
                    IReadOnlyDictionary<string, DeploymentEnvironmentBase> environments = new Dictionary<string, DeploymentEnvironmentBase>();

                    if (bulkDeployment.IsTenantedDeployments)
                    {
                        // Requests without a tenant id are dropped here, and the mapping step
                        // warns about them later.
                        var tenantIds = bulkDeployment.RemainingRequestedDeployments
                            .Select(rd => rd.TenantId)
                            .WhereNotNull()
                            .Select(id => id.Value)
                            .ToList();

                        var tenantsList = await tenantDocumentStore.GetManyAsync(tenantIds, ct);
                        // Keyed by id, so that the mapping step can check whether each request's
                        // tenant was found.
                        tenants = tenantsList.ToDictionary(t => t.Id, t => t);
                    }
                    else
                    {
                        // Every non-tenanted request carries an environment id, and all of them
                        // are loaded.
                        var environmentIds = bulkDeployment.RemainingRequestedDeployments
                            .Select(rd => rd.EnvironmentId)
                            .Select(id => id.Value)
                            .ToList();

                        var environmentsList = await environmentDocumentStore.GetManyAsync(environmentIds, ct);
                        environments = environmentsList.ToDictionary(e => e.Id, e => e);
                    }

                    // The principal is built for the requesting user with an authentication source
                    // descriptor of None named after this controller, and every deployment in the
                    // loop is created as that principal.
                    var principal = await principalLoader.GetPrincipalForUser(
                        user,
                        AuthenticationSourceDescriptor.None(nameof(BulkDeploymentTaskController)),
                        ct);

                    return (bulkDeployment, principal, tenants, environments);
                },
                cancellationToken);
        }

        /// <summary>
        /// A lazy iterator that yields each resolvable request paired with a newly planned log
        /// block; its warnings and block planning happen only when it is enumerated.
        /// </summary>
        IEnumerable<(BulkRequestedDeployment requestedDeployment, ITaskLog taskLog)> MapToBulkRequestedDeploymentsWithTaskLog(BulkDeployment bulkDeployment, IReadOnlyDictionary<string, Tenant> tenants, IReadOnlyDictionary<string, DeploymentEnvironmentBase> environments)
        {
            foreach (var requestedDeployment in bulkDeployment.RemainingRequestedDeployments)
            {
                string name;
                string resourceType;

                if (bulkDeployment.IsTenantedDeployments)
                {
                    var tenantId = requestedDeployment.TenantId;
                    // In a tenanted bulk deployment, a request without a tenant can't be named or
                    // created, so it is skipped with a warning naming its environment.
                    if (tenantId is null)
                    {
                        taskLog.Warn("No tenant resolvable for a tenanted deployment to " + requestedDeployment.EnvironmentId);
                        continue;
                    }

                    // The tenant id was requested but is missing from the loaded tenants, so the
                    // request is skipped.
                    if (!tenants.ContainsKey(tenantId.Value))
                    {
                        taskLog.Warn("No tenant resolvable for " + tenantId.Value);
                        continue;
                    }

                    name = tenants[tenantId.Value].Name;
                    resourceType = "tenant";
                }
                else
                {
                    var environmentId = requestedDeployment.EnvironmentId.Value;
                    // The environment was not among those loaded, so the request is skipped.
                    if (!environments.ContainsKey(environmentId))
                    {
                        taskLog.Warn("No environment resolvable for " + environmentId);
                        continue;
                    }

                    name = environments[environmentId].Name;
                    resourceType = "environment";
                }

                // The block title names the resource type and its display name, such as "Creating
                // deployment for tenant" followed by the tenant's name.
                var blockTaskLog = taskLogFactory.PlanFutureBlock(taskLog, "Creating deployment for {0} {1}", resourceType, name);
                yield return (requestedDeployment, blockTaskLog);
            }
        }

        /// <summary>
        /// Reads the record in a new unit of work so that completions written during the loop are
        /// reflected in the count.
        /// </summary>
        async Task<bool> AnyRemainingRequestedDeployments(CancellationToken cancellationToken)
        {
            var bulkDeployment = await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore, CancellationToken ct) =>
                {
                    return await bulkDeploymentDocumentStore.GetAsync(new BulkDeploymentId(arguments.BulkDeploymentId), ct);
                },
                cancellationToken);

            return bulkDeployment.RemainingRequestedDeployments.Count > 0;
        }
    }
}
