/*
 * Answers a request for ArgoCD gateway summaries. It filters gateways by the request's name,
 * partial name and environment ids, and loads the matching gateways. It then counts applications
 * per gateway by joining the application store to that same filtered query. Each summary carries
 * its gateway's application count. The response also carries the number of all stored gateways.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Serilog;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class GetArgoCDInstanceSummariesRequestHandler :
    IHandleRequest<GetArgoCDInstanceSummariesRequest, GetArgoCDInstanceSummariesResponse>
{
    readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore;
    readonly IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationDocumentStore;
    readonly ILogger logger;

    public GetArgoCDInstanceSummariesRequestHandler(
        IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore,
        IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationDocumentStore,
        ILogger logger)
    {
        this.gatewayDocumentStore = gatewayDocumentStore;
        this.applicationDocumentStore = applicationDocumentStore;
        this.logger = logger;
    }

    public async Task<GetArgoCDInstanceSummariesResponse> Handle(GetArgoCDInstanceSummariesRequest request, CancellationToken cancellationToken)
    {
        // The query is kept unexecuted so the application join below can reuse the same filters.
        var filteredGatewaysQuery = gatewayDocumentStore
            .Query()
            .FilterByName(request.Name)
            .FilterByPartialName(request.PartialName)
            .FilterByEnvironmentIds(request.EnvironmentIds);

        var gateways = await filteredGatewaysQuery.ToListAsync(cancellationToken);

        // Joining on the filtered query rather than the loaded list groups only applications of
        // matching gateways; a gateway with no applications produces no dictionary entry.
        var appCountLookup = await applicationDocumentStore.Query()
            .Join(filteredGatewaysQuery,
                app => app.ArgoCDGatewayId,
                gateway => gateway.Id,
                (app, gateway) => app)
            .GroupBy(app => app.ArgoCDGatewayId)
            .Select(grp => new { GatewayId = grp.Key, AppCount = grp.Count() })
            .ToDictionaryAsync(grp => grp.GatewayId, grp => grp.AppCount, cancellationToken);

        // This counts every gateway with no filters, so it can exceed the number of summaries
        // returned.
        var total = await gatewayDocumentStore.Query().CountAsync(cancellationToken);

        // Gateways absent from the lookup get 0, e.g. a matching gateway that has no applications.
        return new GetArgoCDInstanceSummariesResponse(
            gateways.Select(model => model.ToArgoCDInstanceSummaryResource(appCountLookup.GetValueOrDefault(model.Id, 0))).ToArray(),
            total);
    }
}
