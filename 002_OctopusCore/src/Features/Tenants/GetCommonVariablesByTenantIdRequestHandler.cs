/*
 * Assembles one tenant's library variable set ("common") variables: the values already stored,
 * each labelled with its set's name and template, plus the missing values if the request asks for
 * them. Handle first loads the tenant's stored values owned by library variable sets. It then
 * loads the tenant, the projects the tenant is connected to, and the library variable sets those
 * projects include. The stored values are joined to those sets to attach names and templates. The
 * same loaded templates and sets also fill in each missing variable reported by the
 * missing-variable finder.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Tenants.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Features.LibraryVariableSets.Mapping;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;


namespace Octopus.Core.Features.Tenants;

public class GetCommonVariablesByTenantIdRequestHandler : IHandleRequest<GetCommonVariablesByTenantIdRequest, GetCommonVariablesByTenantIdResponse>
{
    readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
    readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    ITenantMissingVariableFinder tenantMissingVariableFinder;
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetCommonVariablesByTenantIdRequestHandler(IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore, IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore, IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore, ITenantMissingVariableFinder tenantMissingVariableFinder, IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.tenantVariableDocumentStore = tenantVariableDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.tenantMissingVariableFinder = tenantMissingVariableFinder;
        this.projectDocumentStore = projectDocumentStore;
    }

    /// <summary>
    /// Runs several queries one after another. Their order matters: the tenant's project
    /// connections give the project ids, the projects give the included set ids, and the sets
    /// supply names and templates for both the stored and the missing values.
    /// </summary>
    public async Task<GetCommonVariablesByTenantIdResponse> Handle(GetCommonVariablesByTenantIdRequest request, CancellationToken cancellationToken)
    {
        // Filtering by tenant id, owner type and non-null OwnerId runs in the store query. The
        // mapping runs in memory after ToListAsync, so the OwnerId conversion only sees non-null
        // ids. A value with no environment scopes gets an empty scope collection.
        var tenantCommonVariableV2s = (await tenantVariableDocumentStore.Query()
                .Where(v => v.TenantId == request.TenantId && v.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet &&
                            v.OwnerId != null)
                .ToListAsync(cancellationToken))
            .Select(t => new TenantCommonVariableV2(t.Id, t.OwnerId.ToLibraryVariableSetId(), t.VariableTemplateId, PropertyValueMapping.ToResource(t.Value),
                new CommonVariableScope(t.VariableScopes.Select(s => s.EnvironmentId).ToReferenceCollection()))).ToArray();

        var tenant = await tenantDocumentStore.Query()
            .FirstOrDefaultAsync(t => t.Id == request.TenantId!.Value, cancellationToken);

        // Environments are merged across all project connections and de-duplicated. For example,
        // project A in env-1 and env-2 plus project B in env-2 gives {env-1, env-2}.
        var environmentIds = tenant!.ProjectEnvironments.SelectMany(pe => pe.DeploymentEnvironmentIds).Distinct().ToReferenceCollection();
        // Project ids are kept as they are and not de-duplicated; the Contains filter below
        // matches each project once either way.
        var projectIds = tenant.ProjectEnvironments.Select(pe => pe.ProjectId).ToReferenceCollection();
        var projectIdValues = projectIds.Select(id => id.Value).ToArray();

        var projects = await projectDocumentStore.Query()
            .Where(p => projectIdValues.Contains(p.Id))
            .ToListAsync(cancellationToken: cancellationToken);

        // A set included by several of the tenant's projects appears once here, so the store query
        // asks for it once.
        var allLibraryVariableSetIds = projects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct()
            .ToArray();

        var allIncludedLibraryVariableSets = await libraryVariableSetDocumentStore.Query()
            .Where(s => allLibraryVariableSetIds.Contains(s.Id))
            .ToListAsync(cancellationToken: cancellationToken);
        // This is an inner join. A stored value whose set is not included by any of the tenant's
        // connected projects is dropped from the response. The query is deferred and is only
        // enumerated by the ToArray in the return statement.
        var tcoevs =
            from v in tenantCommonVariableV2s
            join lvs in allIncludedLibraryVariableSets on v.LibraryVariableSetId.Value equals lvs.Id
            select new TenantCommonVariableV2(v.Id, v.LibraryVariableSetId, v.TemplateId, v.Value, v.Scope)
            {
                // If no template in the set has the value's template id, Template stays null while
                // the value itself is still returned.
                Template = lvs.Templates.FirstOrDefault(t => t.Id == v.TemplateId)
                    ?.ToActionTemplateParameterResource(),
                LibraryVariableSetName = lvs.Name
            };
        // Templates from every included set are flattened so each missing variable can find its
        // template by id alone.
        var templates = allIncludedLibraryVariableSets.SelectMany(l => l.Templates).ToArray();

        // Missing values are looked up only when the request asks for them.
        var missingTenantCommonVariables = !request.IncludeMissingVariables ? null : await tenantMissingVariableFinder.FindMissingCommonVariables(
                new ReferenceCollection<TenantId>([request.TenantId!]),
                projectIds,
                environmentIds,
                cancellationToken)
            .Select(t =>
            {
                // When no template matches, both Template and the default value come out null.
                var template = templates.FirstOrDefault(ts => ts.Id == t.TemplateId)
                    ?.ToActionTemplateParameterResource();
                return new MissingTenantCommonVariable(
                    t.OwnerId.ToLibraryVariableSetId(),
                    t.TemplateId,
                    template?.DefaultValue,
                    new CommonVariableScope(t.EnvironmentIds!.ToReferenceCollection()))
                {
                    // A missing variable whose owner is not among the loaded sets gets an empty
                    // name rather than null.
                    LibraryVariableSetName = allIncludedLibraryVariableSets.FirstOrDefault(s => s.Id == t.OwnerId)
                        ?.Name ?? string.Empty,
                    Template = template
                };
            })
            .ToArrayAsync(cancellationToken);

        // MissingVariables is null when missing variables were not requested; if they were
        // requested and none exist, it is an empty array.
        return new GetCommonVariablesByTenantIdResponse(request.TenantId!, tcoevs.ToArray()) { MissingVariables = missingTenantCommonVariables };
    }
}
