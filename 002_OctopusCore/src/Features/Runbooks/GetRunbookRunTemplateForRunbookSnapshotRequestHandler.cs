/*
 * Builds the run template for a runbook snapshot. The template lists the environments the caller
 * may run the snapshot in and the tenant and environment pairs open to tenanted runs. It also
 * flags whether the runbook process, project variables or library variables differ from what the
 * snapshot froze. Handle loads the snapshot with its frozen process and variables, then the live
 * runbook, process, project variables, tenants and environments. Tenant promotions are computed
 * before the untenanted list, because any environment a tenant can run in is also offered there.
 * Permission checks pass a throwaway RunbookRun to RunbookRunTemplateCommonActions.CanPerformRun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks;
using LibraryVariableSetSnapshot = Octopus.Core.Model.Projects.LibraryVariableSetSnapshot;

/// <summary>
/// Handles one request per call and keeps no state between calls beyond the injected services.
/// </summary>
class GetRunbookRunTemplateForRunbookSnapshotRequestHandler : IHandleRequest<GetRunbookRunTemplateForRunbookSnapshotRequest, GetRunbookRunTemplateForRunbookSnapshotResponse>
{
    readonly IRunbookService runbookService;
    readonly IOctopusQueryExecutor queryExecutor;
    /// <summary>
    /// In Handle, the snapshot and project stores are read as they are, while the process, variable
    /// set and runbook stores are read through AsUserWithAllPermissions.
    /// </summary>
    readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
    readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Octopus.Core.Model.Tenants.Tenant, string> tenantDocumentStore;

    public GetRunbookRunTemplateForRunbookSnapshotRequestHandler(
        IRunbookService runbookService,
        IOctopusQueryExecutor queryExecutor,
        IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
        IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Octopus.Core.Model.Tenants.Tenant, string> tenantDocumentStore)
    {
        this.runbookService = runbookService;
        this.queryExecutor = queryExecutor;
        this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
        this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.runbookDocumentStore = runbookDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
    }

    public async Task<GetRunbookRunTemplateForRunbookSnapshotResponse> Handle(GetRunbookRunTemplateForRunbookSnapshotRequest request, CancellationToken cancellationToken)
    {
        // ProjectId is optional. When it is given, the project check runs before any snapshot data
        // is read, so a request that throws here does no further loads.
        if (request.ProjectId != null)
        {
            var requestProject = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            requestProject.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();
        }

        // The snapshot records which frozen process and project variable set it captured, and
        // these are loaded by those ids.
        var runbookSnapshot = await runbookSnapshotDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        var runbookFrozenProcess = await runbookProcessDocumentStore.AsUserWithAllPermissions().GetAsync(runbookSnapshot.FrozenRunbookProcessId, cancellationToken);
        var runbookFrozenVariableSet = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(new VariableSetDatabaseId(runbookSnapshot.FrozenProjectVariableSetId), cancellationToken);

        // The live runbook and its current process are loaded so that they can be compared with
        // the frozen copies when the template is built.
        var runbook = await runbookDocumentStore.AsUserWithAllPermissions().GetAsync(new RunbookDatabaseId(runbookSnapshot.RunbookId), cancellationToken);
        var runbookProcess = await runbookProcessDocumentStore.AsUserWithAllPermissions().GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);
        var project = await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
        // The current project variable set id is derived from the project id rather than read from
        // the runbook or snapshot.
        var projectVariables = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);
                
        // Only tenants matched by FilterToProjectRunbook for this runbook are read, untracked
        // because nothing here changes them.
        var tenants = await tenantDocumentStore
            .Query()
            .AsNoTracking()
            .FilterToProjectRunbook(runbook)
            .ToListAsync(cancellationToken);
            
        // The environments come from the snapshot's runbook id, which is the same runbook loaded
        // above.
        var environments = await runbookService.GetAllEnvironmentsForRunbook(new RunbookDatabaseId(runbookSnapshot.RunbookId), cancellationToken);
                
        // This set holds every runbook environment and is used by the untenanted check, while the
        // tenant checks use each tenant's own allowed environments.
        var allowedEnvironmentIds = new ReferenceCollection<DeploymentEnvironmentId>(environments.Select(x => x.Id.ToDeploymentEnvironmentId()));

        // Only static environments are passed to GetRelevantTenants, and the result is keyed by
        // tenant id, so two entries with the same TenantId would make ToDictionary throw.
        var tenantAllowedEnvironments = RunbookRunTemplateCommonActions.GetRelevantTenants(tenants, environments.OfType<StaticDeploymentEnvironment>().ToList(), project.Id.ToProjectId()).ToDictionary(ti => ti.TenantId, ti => ti.AllowedEnvironments);
        var spaceRoutes = Route.Api.ForSpace(project.SpaceId);
        var environmentRoutes = spaceRoutes.Environments;
        var runbookSnapshotRoutes = spaceRoutes.RunbookSnapshots;
                    
        // A lazy local iterator that captures the loaded data and yields one promotion per tenant
        // that has at least one runnable environment.
        IEnumerable<DeploymentPromotionTenant> TenantsWhereDeploymentCanBePerformed()
        {
            foreach(var allowedTenantEnvironment in tenantAllowedEnvironments)
            {
                var tenantId = allowedTenantEnvironment.Key;
                // First throws if GetRelevantTenants returned a tenant id that is not in the
                // loaded tenants list.
                var tenant = tenants.First(t => t.Id.ToTenantId() == tenantId);

                // Each runbook environment is tested with a run that carries this tenant, against
                // this tenant's allowed environment set rather than the runbook-wide one.
                var allowedEnvironmentsForTenant = environments.Where(
                    e => CanPerformTenantedRun(queryExecutor, allowedTenantEnvironment.Value, project, e, runbook, runbookSnapshot, tenant))
                        .ToList();

                // A tenant with no runnable environment is left out entirely instead of being
                // returned with an empty PromoteTo.
                if (allowedEnvironmentsForTenant.Any())
                {
                    yield return new DeploymentPromotionTenant
                    {
                        Id = tenant.Id,
                        Name = tenant.Name,
                        Links = LinkCollection.Self(Octopus.Core.Util.UrlTemplate.Resolve(spaceRoutes.Tenants.Get, new { id = tenant.Id })),
                        PromoteTo = allowedEnvironmentsForTenant
                            .Select(e => new DeploymentPromotionTarget
                            {
                                Id = e.Id.ToDeploymentEnvironmentId(),
                                Name = e.Name,
                                Links = LinkCollection.Self(Octopus.Core.Util.UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                                    .Add("RunbookRunPreview", Octopus.Core.Util.UrlTemplate.Resolve(runbookSnapshotRoutes.RunbookRunTenantPreview, new { id = runbookSnapshot.Id, environment = e.Id, tenant = tenant.Id }))
                            })
                            .ToList()
                    };
                }
            }
        }

        // Materialised once, so the per-tenant permission checks run a single time and both the
        // flattened id set and the response reuse the same list.
        var tenantPromotions = TenantsWhereDeploymentCanBePerformed().ToList();

        // Flattens every environment that any tenant can be promoted to. For example, tenant A in
        // Test and Prod plus tenant B in Prod gives Test, Prod, Prod.
        var environmentsInWhichTenantedRunbookRunsCanBeCreated = new ReferenceCollection<DeploymentEnvironmentId>(
            tenantPromotions
                .SelectMany(tp => tp.PromoteTo.Select(p => p.Id)));

        // An environment qualifies if an untenanted run is permitted or some tenant can run there.
        // So if Prod fails the untenanted check but tenant B passes for Prod, Prod is still
        // listed.
        var environmentsWhereRunbookRunCanBePerformed = environments.Where(e => CanPerformAnyKindOfRunInEnvironment(queryExecutor, allowedEnvironmentIds, project, e, runbook, runbookSnapshot, environmentsInWhichTenantedRunbookRunsCanBeCreated)).ToList();

        // The three Modified flags compare the frozen snapshot content with what is current, for
        // the process, project variables and library variable sets.
        var runbookPreview = new RunbookRunTemplateResource
        {
            IsRunbookProcessModified = runbookFrozenProcess.HasChangedSinceLastSnapshot(runbookProcess),
            IsVariableSetModified = runbookFrozenVariableSet.HasChangedSinceLastSnapshot(projectVariables),
            IsLibraryVariableSetModified = HaveLibraryVariablesChanged(queryExecutor, runbookSnapshot.LibraryVariableSetSnapshots),
            PromoteTo = environmentsWhereRunbookRunCanBePerformed.Select(e => new DeploymentPromotionTarget
            {
                Id = e.Id.ToDeploymentEnvironmentId(),
                Name = e.Name,
                Links = LinkCollection.Self(Octopus.Core.Util.UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                    .Add("RunbookRunPreview", Octopus.Core.Util.UrlTemplate.ResolvePartial(runbookSnapshotRoutes.RunbookRunPreview, new { id = runbookSnapshot.Id, environment = e.Id }))
            })
            .ToList(),
            Links = LinkCollection.Self(Octopus.Core.Util.UrlTemplate.Resolve(runbookSnapshotRoutes.RunbookRunTemplate, new { id = runbookSnapshot.Id }))
                .Add("RunbookSnapshot", Octopus.Core.Util.UrlTemplate.Resolve(runbookSnapshotRoutes.Get, new { id = runbookSnapshot.Id })),
            TenantPromotions = tenantPromotions
        };
        return new GetRunbookRunTemplateForRunbookSnapshotResponse(runbookPreview);
    }

    /// <summary>
    /// Checks the untenanted case with a run whose tenant is null, and falls back to the tenanted
    /// environment set when that check fails.
    /// </summary>
    static bool CanPerformAnyKindOfRunInEnvironment(IOctopusQueryExecutor queryExecutor, ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments, Project project, DeploymentEnvironmentBase environment, Runbook runbook, RunbookSnapshot runbookSnapshot, ReferenceCollection<DeploymentEnvironmentId> environmentsInWhichTenantedDeploymentsCanBeCreated)
    {
        // The id string is only a label, because the run is built solely to be handed to
        // CanPerformRun.
        var fakeRunbookRun = new RunbookRun("Fake permission check only RunbookRun ID", project, runbook, runbookSnapshot, environment, null, null);
        return RunbookRunTemplateCommonActions.CanPerformRun(queryExecutor, allowedEnvironments, fakeRunbookRun) || environmentsInWhichTenantedDeploymentsCanBeCreated.Contains(environment.Id.ToDeploymentEnvironmentId());
    }

    /// <summary>
    /// Same check as above but with the tenant set on the run, so CanPerformRun judges it as a
    /// tenanted run.
    /// </summary>
    static bool CanPerformTenantedRun(IOctopusQueryExecutor queryExecutor, ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments, Project project, DeploymentEnvironmentBase environment, Runbook runbook, RunbookSnapshot runbookSnapshot, Octopus.Core.Model.Tenants.Tenant tenant)
    {
        var fakeRunbookRun = new RunbookRun("Fake permission check only RunbookRun ID", project, runbook, runbookSnapshot, environment, tenant, null);
        return RunbookRunTemplateCommonActions.CanPerformRun(queryExecutor, allowedEnvironments, fakeRunbookRun);
    }

    /*
     * Checks both the library variable set snapshots and the library variable set referenced by the library variable set snapshot (via the VariableSetId)
     * to see if the referenced library variable set has changed since the library variable set snapshot was taken.
     */
    static bool HaveLibraryVariablesChanged(IOctopusQueryExecutor queryExecutor, IEnumerable<LibraryVariableSetSnapshot> libraryVariableSetSnapshots)
    {
        // Returns true at the first library set that has changed. With an empty snapshot list the
        // loop never runs and the result is false.
        foreach (var libraryVariableSetSnapshot in libraryVariableSetSnapshots)
        {
            // The elevated executor is created inside the loop, so each snapshot's loads use it
            // regardless of the caller's permissions.
            var queryExecutorWithAllPermissions = queryExecutor.AsUserWithAllPermissions();
            var libraryVariableSetFrozen = queryExecutorWithAllPermissions.LoadRequired<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(libraryVariableSetSnapshot.VariableSetSnapshotId));

            // The snapshot only knows its frozen variable set, so the library variable set is
            // loaded to find the id of its current variable set.
            var libraryVariableSet = queryExecutorWithAllPermissions.LoadRequired<LibraryVariableSet>(libraryVariableSetSnapshot.LibraryVariableSetId);
            var libraryVariableSetCurrent = queryExecutorWithAllPermissions.LoadRequired<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(libraryVariableSet.VariableSetId));

            // Here the current set is the receiver and the frozen set is the argument, whereas the
            // process and project variable comparisons call the method on the frozen copy.
            if (libraryVariableSetCurrent.HasChangedSinceLastSnapshot(libraryVariableSetFrozen))
            {
                return true;
            }
        }

        return false;
    }
}
