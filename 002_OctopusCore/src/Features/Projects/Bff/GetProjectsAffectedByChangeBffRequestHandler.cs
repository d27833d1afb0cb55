/*
 * Works out which projects are affected by a set of tenant changes. Tenant IDs are taken from the
 * changes, those tenants are loaded, and then every project any of them is connected to is loaded.
 * Both collections are passed, with the request's project ID and changes, to
 * ProjectsAffectedByCommonTemplateChanges.Determine, which makes the decision.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff;

public class GetProjectsAffectedByChangeBffRequestHandler : IHandleRequest<GetProjectsAffectedByChangeBffRequest, GetProjectsAffectedByChangeBffResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetProjectsAffectedByChangeBffRequestHandler(
        IReadOnlyDocumentStore<Tenant, string> tenantStore,
         IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.tenantStore = tenantStore;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetProjectsAffectedByChangeBffResponse> Handle(GetProjectsAffectedByChangeBffRequest request, CancellationToken cancellationToken)
    {
        // The HashSet removes repeats, so several changes to one tenant load that tenant only
        // once.
        var tenantIds = request.ChangedSets.Select(change => change.TenantId).ToHashSet();

        var (projects, tenants) = await LoadData(tenantIds, cancellationToken);

        return ProjectsAffectedByCommonTemplateChanges.Determine(request.ProjectId, projects, tenants, request.ChangedSets);
    }

    async Task<(IReadOnlyCollection<Project>, IReadOnlyCollection<Tenant>)> LoadData(IEnumerable<TenantId> tenantIds, CancellationToken cancellationToken)
    {
        var tenants = await tenantStore.Query().FilterByTenantIds(tenantIds).ToListAsync(cancellationToken);
        // Projects are gathered from all of each tenant's connections, not only the request's
        // project, so Determine receives every project those tenants are connected to.
        var referencedProjectIds = tenants.SelectMany(t => t.GetConnectedProjectIds()).Select(id => id.Value).ToReferenceCollection();
        var projects = await projectDocumentStore.TryGetManyAsync(referencedProjectIds, cancellationToken);

        return (projects, tenants);
    }
}
