/*
 * Serves a paged list of deployment processes from the read-only document store, optionally
 * narrowed to the ids given in the request. Handle turns the request's paging values into skip and
 * take and runs one query ordered by id that returns both a page and a total. It maps each stored
 * process to a resource through the injected creator and wraps the page in a collection linked to
 * the space's deployment process index route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace Octopus.Core.Features.Projects.DeploymentProcesses;

public class GetAllDeploymentProcessesRequestHandler : IHandleRequest<GetAllDeploymentProcessesRequest,
    GetAllDeploymentProcessesResponse>
{
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;

    public GetAllDeploymentProcessesRequestHandler(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore, ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator)
    {
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.resourceCreator = resourceCreator;
    }
    
    public async Task<GetAllDeploymentProcessesResponse> Handle(GetAllDeploymentProcessesRequest request, CancellationToken cancellationToken)
    {
        var (skip, take) = request.GetPaginationValues();

        // A null Ids list leaves ids null rather than empty; each id that is present is wrapped as
        // a database id.
        DeploymentProcessIdentifier[]? ids = request.Ids?.Select(id => new DeploymentProcessDatabaseId(id)).ToArray();
        // The id filter applies only when ids has at least one element, so a null or empty Ids
        // list returns every process. Ordering by Id keeps page boundaries stable between calls
        // with different skip values.
        var (results, total) = await deploymentProcessDocumentStore.Query()
            .If(ids is { Length: > 0 }, q => q.Where(d => ids!.Contains(d.Id)))
            .OrderBy(d => d.Id)
            .ToListWithCountAsync(skip, take, cancellationToken);
        // The returned total, not the page length, is passed on with skip and take, so the
        // collection can describe pages beyond this one.
        return new GetAllDeploymentProcessesResponse(results
            .Select(d => resourceCreator.Create(d))
            .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).DeploymentProcesses.Index, skip, take, total, request));
    }
}
