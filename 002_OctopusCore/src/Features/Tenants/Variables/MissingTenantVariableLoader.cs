/*
 * Finds variable templates that have no value for the given tenants, projects and environments,
 * and returns them grouped by tenant. Every Load overload funnels into the list-based one, which
 * first resolves each id list: an empty list stands for every stored document of that kind, and a
 * non-empty list is checked through the query executor. The resolved ids go to
 * ITenantMissingVariableFinder. Then the owning projects and library variable sets are fetched in
 * two batched reads, so each result carries its template. LoadAny only asks whether anything is
 * missing and returns a placeholder instead of details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Serilog;

namespace Octopus.Core.Features.Tenants.Variables;

/// <summary>
/// Offers single-tenant and multi-tenant ways to list missing tenant variables, plus LoadAny for a
/// yes-or-no check.
/// </summary>
public interface IMissingTenantVariableLoader
{
    Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(TenantId tenantId, IEnumerable<ProjectId> projectIds, IEnumerable<DeploymentEnvironmentId> environmentIds, CancellationToken cancellationToken);

    Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(TenantId tenantId, ProjectId projectId, DeploymentEnvironmentId? environmentId, CancellationToken cancellationToken);

    Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(IEnumerable<TenantId> tenantIds, IEnumerable<ProjectId> projectIds, IEnumerable<DeploymentEnvironmentId> environmentIds, CancellationToken cancellationToken);

    Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(IEnumerable<TenantId> tenantIds, CancellationToken cancellationToken);

    Task<ILookup<TenantId, EvaluatedTenantVariable>> LoadAny(TenantId tenantId, ProjectId projectId, DeploymentEnvironmentId environmentId, CancellationToken cancellationToken);
}

public class MissingTenantVariableLoader : IMissingTenantVariableLoader
{
    readonly IOctopusQueryExecutor octopusQueryExecutor;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
    readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
    /// <summary>
    /// Performs the search for unset templates; this class only resolves ids before the search and
    /// attaches templates after it.
    /// </summary>
    readonly ITenantMissingVariableFinder missingVariableFinder;

    public MissingTenantVariableLoader(
        IOctopusQueryExecutor octopusQueryExecutor,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
        ITenantMissingVariableFinder missingVariableFinder)
    {
        this.octopusQueryExecutor = octopusQueryExecutor;
        this.projectDocumentStore = projectDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.missingVariableFinder = missingVariableFinder;
    }

    /// <summary>
    /// Wraps the one tenant in an array; an empty project or environment list still means all of
    /// them.
    /// </summary>
    public async Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(
        TenantId tenantId,
        IEnumerable<ProjectId> projectIds,
        IEnumerable<DeploymentEnvironmentId> environmentIds,
        CancellationToken cancellationToken)
    {
        return await Load(new[] { tenantId }, projectIds, environmentIds, cancellationToken);
    }

    /// <summary>
    /// With no projects or environments given, the list-based Load treats both as all, so this
    /// covers every project and environment for the given tenants.
    /// </summary>
    public async Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(IEnumerable<TenantId> tenantIds, CancellationToken cancellationToken)
    {
        return await Load(tenantIds, Array.Empty<ProjectId>(), Array.Empty<DeploymentEnvironmentId>(), cancellationToken);
    }

    /// <summary>
    /// Null arguments become empty lists, which the list-based Load widens to all documents of that
    /// kind; a null environment therefore means every environment, not none.
    /// </summary>
    public async Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(
        TenantId tenantId,
        ProjectId projectId,
        DeploymentEnvironmentId? environmentId,
        CancellationToken cancellationToken)
    {
        var tenantIds = tenantId == null ? Array.Empty<TenantId>() : new[] { tenantId };
        var projectIds = projectId == null ? Array.Empty<ProjectId>() : new[] { projectId };
        var environmentIds = environmentId == null ? Array.Empty<DeploymentEnvironmentId>() : new[] { environmentId };

        return await Load(tenantIds, projectIds, environmentIds, cancellationToken);
    }

    public async Task<ILookup<TenantId, EvaluatedTenantVariable>> Load(
        IEnumerable<TenantId> tenantIds,
        IEnumerable<ProjectId> projectIds,
        IEnumerable<DeploymentEnvironmentId> environmentIds,
        CancellationToken cancellationToken)
    {
        // Each id list is resolved on its own; if LoadAllIdsOrCheckAllExistOrThrow throws for any
        // list, the finder is never called.
        var validTenantIds = await LoadAllIdsOrCheckAllExistOrThrow(tenantDocumentStore, tenantIds.Select(x => x.Value), s => s.ToTenantId(), cancellationToken);

        var validEnvironmentIds = await LoadAllIdsOrCheckAllExistOrThrow(deploymentEnvironmentDocumentStore, environmentIds.Select(x => x.Value), s => s.ToDeploymentEnvironmentId(), cancellationToken);

        var validProjectIds = await LoadAllIdsOrCheckAllExistOrThrow(projectDocumentStore, projectIds.Select(x => x.Value), s => s.ToProjectId(), cancellationToken);

        // The finder's results are put into a list because they are read twice: once to collect
        // owner ids and once to build the lookup.
        var missingTenantVariables = await missingVariableFinder
                                           .Find(validTenantIds, validProjectIds, validEnvironmentIds, cancellationToken)
                                           .ToListAsync(cancellationToken);

        var templateOwners = await RetrieveVariableTemplateOwners(missingTenantVariables, cancellationToken);

        // Tenants with nothing missing get no group; indexing the lookup with such a tenant yields
        // an empty sequence.
        return missingTenantVariables.ToLookup(v => v.TenantId, v => EvaluatedTenantVariableConverter(v, templateOwners));
    }

    /// <summary>
    /// tenantId is dereferenced here and is required; only a null project or environment is widened
    /// to all.
    /// </summary>
    public async Task<ILookup<TenantId, EvaluatedTenantVariable>> LoadAny(TenantId tenantId, ProjectId projectId, DeploymentEnvironmentId environmentId, CancellationToken cancellationToken)
    {
        var project = projectId == null ? Array.Empty<string>() : new[] { projectId.Value };
        var environment = environmentId == null ? Array.Empty<string>() : new[] { environmentId.Value };

        var validTenantIds = await LoadAllIdsOrCheckAllExistOrThrow(tenantDocumentStore, new[] { tenantId.Value }, s => s.ToTenantId(), cancellationToken);

        var validEnvironmentIds = await LoadAllIdsOrCheckAllExistOrThrow(deploymentEnvironmentDocumentStore, environment, s => s.ToDeploymentEnvironmentId(), cancellationToken);

        var validProjectIds = await LoadAllIdsOrCheckAllExistOrThrow(projectDocumentStore, project, s => s.ToProjectId(), cancellationToken);

        var containsAny = await missingVariableFinder.ContainsAny(validTenantIds, validProjectIds, validEnvironmentIds, cancellationToken);
        // Yields either one group for tenantId holding a single placeholder with IsProject false
        // and no template, or an empty lookup; callers learn only whether something is missing.
        return (containsAny ? new[] { tenantId } : Array.Empty<TenantId>())
            .ToLookup(tid => tid, _ => new EvaluatedTenantVariable(false));
    }

    /// <summary>
    /// Owners are split by IsProject: project owner ids go to the project store and the rest to the
    /// library variable set store. Each list is deduplicated, so every owner is read once.
    /// </summary>
    async Task<IEnumerable<IHaveTemplates>> RetrieveVariableTemplateOwners(IReadOnlyCollection<MissingTenantVariable> missingTenantVariables, CancellationToken cancellationToken)
    {
        var projectIds = missingTenantVariables.Where(v => v.IsProject).Select(v => v.OwnerId).Distinct().ToList();
        // Skipping GetManyAsync when the list is empty avoids a store call with no ids.
        var projects = projectIds.Any()
            ? await projectDocumentStore.GetManyAsync(projectIds, cancellationToken)
            : Array.Empty<Project>();

        var libraryVariableSetIds = missingTenantVariables.Where(v => !v.IsProject).Select(v => v.OwnerId).Distinct().ToList();
        var libraryVariableSets = libraryVariableSetIds.Any()
            ? await libraryVariableSetDocumentStore.GetManyAsync(libraryVariableSetIds, cancellationToken)
            : Array.Empty<LibraryVariableSet>();

        // Both kinds are combined as IHaveTemplates, so the converter can search them together by
        // Id.
        return projects.Union<IHaveTemplates>(libraryVariableSets);
    }

    static EvaluatedTenantVariable EvaluatedTenantVariableConverter(MissingTenantVariable missingTenantVariable, IEnumerable<IHaveTemplates> templateOwners)
    {
        // Both Single calls require exactly one match, one for the owner id and one for the
        // template id, and otherwise throw InvalidOperationException. The owner search scans the
        // whole sequence for each variable.
        var template = templateOwners.Single(o => o.Id == missingTenantVariable.OwnerId).Templates.Single(x => x.Id == missingTenantVariable.TemplateId);
        // Value is null, so IsMissing is true for every converted result, and IsDefault is always
        // false.
        return new EvaluatedTenantVariable(missingTenantVariable.IsProject) { EnvironmentId = missingTenantVariable.EnvironmentId, OwnerId = missingTenantVariable.OwnerId, TenantId = missingTenantVariable.TenantId, IsDefault = false, Value = null, MissingVariableTemplate = template };
    }

    /// <summary>
    /// Turns raw string ids into typed ids. For example, an empty environment list returns the ids
    /// of every environment document, while the input [a, b] returns a and b converted after the
    /// executor loads them as required.
    /// </summary>
    async Task<ReferenceCollection<TId>> LoadAllIdsOrCheckAllExistOrThrow<TDocument, TId>(
        IReadOnlyDocumentStore<TDocument, string> store,
        IEnumerable<string> requestedTinyTypeIds,
        Func<string, TId> tinyTypeConverter,
        CancellationToken cancellationToken) where TDocument : class, IDocument where TId : CaseInsensitiveStringTinyType
    {
        var requestedTinyTypeIdsList = requestedTinyTypeIds.ToList();
        // An empty request means all: it reads the Id of every document in the store instead of
        // checking specific ids.
        if (!requestedTinyTypeIdsList.Any())
        {
            var loadAll = await store.Query()
                                     .Select(t => t.Id)
                                     .ToListAsync(cancellationToken);

            return loadAll.Select(tinyTypeConverter)
                          .ToReferenceCollection();
        }

        // The loaded documents are discarded, because this call only serves as the existence
        // check, and the returned ids are built from the request rather than from the documents
        // loaded.
        await octopusQueryExecutor.LoadManyRequiredAsync<TDocument, string>(requestedTinyTypeIdsList, cancellationToken);
        return requestedTinyTypeIdsList
               .Select(tinyTypeConverter)
               .ToReferenceCollection();
    }
}
