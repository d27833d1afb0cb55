/*
 * Assembles one tenant's project-template variables: the stored values, each labelled with its
 * project's name and template, plus the missing values if the request asks for them. Handle loads
 * the tenant's stored values owned by projects, then the tenant and the projects it is connected
 * to. The values are joined to those projects to fill in template and name. The missing-variable
 * finder is queried with the tenant's project and environment ids, and its results are enriched
 * from the same loaded projects.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Tenants;

public class GetProjectVariablesByTenantIdRequestHandler : IHandleRequest<GetProjectVariablesByTenantIdRequest, GetProjectVariablesByTenantIdResponse>
{
    private readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    ITenantMissingVariableFinder tenantMissingVariableFinder;

    public GetProjectVariablesByTenantIdRequestHandler(IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore, IReadOnlyDocumentStore<Project, string> projectDocumentStore, ITenantMissingVariableFinder tenantMissingVariableFinder, IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
    {
        this.tenantVariableDocumentStore = tenantVariableDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.tenantMissingVariableFinder = tenantMissingVariableFinder;
    }

    public async Task<GetProjectVariablesByTenantIdResponse> Handle(GetProjectVariablesByTenantIdRequest request, CancellationToken cancellationToken)
    {
        // Only values with owner type Project and a non-null OwnerId are fetched. That is why the
        // null-forgiving OwnerId conversion in the in-memory mapping is reached only with set ids.
        var tenantProjectVariableV2s = (await tenantVariableDocumentStore.Query()
                .Where(v => v.TenantId == request.TenantId && v.OwnerType == TenantVariableSetOwnerType.Project && v.OwnerId != null)
                .ToListAsync(cancellationToken))
            .Select(t => new TenantProjectVariableV2(t.Id, t.OwnerId!.ToProjectId(), t.VariableTemplateId, PropertyValueMapping.ToResource(t.Value),
                new ProjectVariableScope(t.VariableScopes.Select(s => s.EnvironmentId).ToReferenceCollection())))
            .ToArray();

        var tenant = await tenantDocumentStore.Query().FirstOrDefaultAsync(t => t.Id == request.TenantId!.Value, cancellationToken);
        // These typed ids keep any duplicates and are passed to the missing-variable finder.
        var tenantProjectIds = tenant!.ProjectEnvironments.Select(pe => pe.ProjectId).ToList();
        // Distinct raw string ids are used only for the project query. For example, connections
        // [P1, P1, P2] query {P1, P2}.
        var projectIds = tenantProjectIds.Select(p => p.Value).Distinct().ToList();
        
        var allProjectsForTenant = await projectDocumentStore.Query()
            .Where(p => projectIds.Contains(p.Id))
            .ToListAsync(cancellationToken);
        
        // This is an inner join on project id. Values belonging to a project that is not connected
        // to the tenant are dropped. Template is null when the project has no template with the
        // value's id. The join is lazy and runs at the ToArray in the return statement.
        var tpvevs = tenantProjectVariableV2s.Join(allProjectsForTenant, v => v.ProjectId.Value, p => p.Id, (v, p) => new TenantProjectVariableV2(v.Id, v.ProjectId, v.TemplateId, v.Value, v.Scope)
        {
            Template = p.Templates.FirstOrDefault(t => t.Id == v.TemplateId)?.ToActionTemplateParameterResource(),
            ProjectName = p.Name
        });

        // The union of environments across all the tenant's project connections, with duplicates
        // removed.
        var environmentIds = tenant.ProjectEnvironments.SelectMany(pe => pe.DeploymentEnvironmentIds).Distinct().ToReferenceCollection();

        // This is not materialised, so every lookup below walks the in-memory project list again.
        var templates = allProjectsForTenant.SelectMany(p => p.Templates);

        // Missing values are looked up only when the request asks for them.
        var missingVars = !request.IncludeMissingVariables ? null : await tenantMissingVariableFinder.FindMissingProjectVariables(
                new ReferenceCollection<TenantId>([request.TenantId!]),
                tenantProjectIds.ToReferenceCollection(),
                environmentIds,
                cancellationToken)
            .Select(t =>
            {
                // A missing variable with no matching template gets a null Template and a null
                // default value.
                var template = templates.FirstOrDefault(ts => ts.Id == t.TemplateId)?.ToActionTemplateParameterResource(); 
                return new MissingTenantProjectVariable(
                    t.OwnerId.ToProjectId(),
                    t.TemplateId,
                    template?.DefaultValue,
                    new ProjectVariableScope(t.EnvironmentIds!.ToReferenceCollection()))
                {
                    // If the owning project is not among those loaded, the name falls back to an
                    // empty string.
                    ProjectName = allProjectsForTenant.FirstOrDefault(p => p.Id == t.OwnerId)?.Name ?? string.Empty,
                    Template = template
                };
            })
            .ToArrayAsync(cancellationToken);

        // MissingVariables stays null unless it was requested.
        return new GetProjectVariablesByTenantIdResponse(request.TenantId!, tpvevs.ToArray()) { MissingVariables = missingVars };
    }
}
