/*
 * Loads a project's tenants, static environments, tenant variables and tenant logo URLs, and hands
 * them to ProjectTemplateValuesBuilder to produce the template value rows and counts. It then
 * loads the accounts, certificates and worker pools that the project's templates and the built
 * values refer to, and merges them into the final response. Handle calls LoadResponseData first,
 * because both the builder and the resource lookup read the loaded project. Inside
 * LoadResponseData each load is awaited in turn, and tenant variables are fetched in batches of
 * tenant ids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Projects.Bff;

public class GetProjectTemplateValuesForProjectBffRequestHandler :
    IHandleRequest<GetProjectTemplateValuesForProjectBffRequest, GetProjectTemplateValuesForProjectBffResponse>
{
    /// <summary>
    /// Read-only stores supply every document the handler reads; the handler never writes through
    /// them.
    /// </summary>
    readonly IReadOnlyDocumentStore<Core.Model.Tenants.Tenant, string> tenantStore;
    readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore;
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly TemplateVariableResourceLoader templateVariableResourceLoader;

    public GetProjectTemplateValuesForProjectBffRequestHandler(
        IReadOnlyDocumentStore<Core.Model.Tenants.Tenant, string> tenantStore,
        IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        TemplateVariableResourceLoader templateVariableResourceLoader)
    {
        this.tenantStore = tenantStore;
        this.tenantVariableStore = tenantVariableStore;
        this.deploymentEnvironmentStore = deploymentEnvironmentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.templateVariableResourceLoader = templateVariableResourceLoader;
    }

    public async Task<GetProjectTemplateValuesForProjectBffResponse> Handle(
        GetProjectTemplateValuesForProjectBffRequest request,
        CancellationToken cancellationToken)
    {
        // Everything the builder needs is loaded up front so that
        // ProjectTemplateValuesBuilder.Build can work purely in memory.
        var data = await LoadResponseData(request.ProjectId, cancellationToken);

        // The builder's result supplies the variables, total and filtered counts, the
        // missing-value flag and the missing project template ids, which are copied into the final
        // response unchanged.
        var response = ProjectTemplateValuesBuilder.Build(request, data);

        // The project's templates and the built rows, viewed as IHaveTemplateValue, let the loader
        // find referenced accounts, certificates and worker pools. The result is deconstructed
        // into three collections in that order.
        var (accounts, certificates, workerPools) =
            await templateVariableResourceLoader
                .GetReferencedResources(request.SpaceId, data.Project.Templates, response.Variables.ToArray<IHaveTemplateValue>(), cancellationToken);

        return new GetProjectTemplateValuesForProjectBffResponse(
            response.Variables,
            response.TotalValuesCount,
            response.FilteredValuesCount,
            response.AnyMissingValues,
            response.MissingValueProjectTemplateIds,
            accounts,
            certificates,
            workerPools);
    }

    async Task<ProjectTemplateValuesForProjectBffResponseData> LoadResponseData(
        ProjectId projectId,
        CancellationToken cancellationToken)
    {
        var tenants = await tenantStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);
        var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
        var environments = await GetAllowedEnvironments(cancellationToken);
        var tenantVariablesForProject = await GetTenantVariablesInProject(projectId, tenants, cancellationToken);
        // Logo URLs are keyed by tenant id; ToDictionary throws if two tenants share an id.
        var tenantLogos = tenants.ToDictionary(t => t.Id.ToTenantId(), t => t.GenerateLogoUrl());

        return new ProjectTemplateValuesForProjectBffResponseData(
            project,
            tenants,
            environments,
            tenantVariablesForProject,
            tenantLogos);
    }

    async Task<IReadOnlyDictionary<DeploymentEnvironmentId, StaticDeploymentEnvironment>>
        GetAllowedEnvironments(CancellationToken cancellationToken)
    {
        // Only environments whose Type is Static are kept, so the dictionary's values can be typed
        // as StaticDeploymentEnvironment.
        var allDeploymentEnvironments =
            await deploymentEnvironmentStore
                .ApplyChecksToResultsOnly()
                .Query()
                .Where(d => d.Type == DeploymentEnvironmentType.Static)
                .ToListAsync(cancellationToken);

        // Keys are the converted environment ids. A duplicate id would make ToDictionary throw.
        return allDeploymentEnvironments
                .ToDictionary(d => d.Id.ToDeploymentEnvironmentId())
                .AsReadOnly<DeploymentEnvironmentId, StaticDeploymentEnvironment>();
    }

    async Task<TenantVariablesLookup> GetTenantVariablesInProject(
        ProjectId projectId,
        IEnumerable<Core.Model.Tenants.Tenant> tenants,
        CancellationToken cancellationToken)
    {
        var allVariables = new List<TenantVariable>();

        // Each batch holds up to 500 tenant ids, so 1,200 tenants would mean three queries, each
        // filtered to this project.
        var tenantIdBatches = tenants.Select(t => t.Id.ToTenantId()).BatchWithBlockSize(500);

        //We split the tenants into batches because the tenantIds will eventually need to be serialized into the tsql query string and sql only support 2100 params in a single query
        //500 is arbitrary but we want something that's a lot smaller 2100 and isn't too much work for the db.
        foreach (var tenantIdBatch in tenantIdBatches)
        {
            // The tenant filter is built first and the project filter applied on top of it,
            // following the constraint in the comment below.
            var query = tenantVariableStore.Query().Where(tv => tenantIdBatch.Contains(tv.TenantId));
            //We can't query both in a single, because it converts the inner ids into parameters and they don't show up in the sql query that's created and therefore we go over the 2100 limit.
            var variablesInBatch = await query.Where(tv => tv.OwnerId == projectId.Value).ToListAsync(cancellationToken);

            // Results from each batch are accumulated in one list, and only after every batch has
            // been read are they wrapped in a single lookup.
            allVariables.AddRange(variablesInBatch);
        }

        return new TenantVariablesLookup(allVariables);
    }
}
