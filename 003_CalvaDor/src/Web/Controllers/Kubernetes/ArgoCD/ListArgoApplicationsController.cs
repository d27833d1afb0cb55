/*
 * Declares an experimental GET at spike/list-applications/{grpcClientId} on the
 * SystemScopedApiController base. The route segment binds to a Guid parameter. The constructor
 * receives an IStreamConnectionManager typed over ListApplicationsResponse and
 * ListApplicationsRequest.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Kubernetes.ArgoCD;

[ExperimentalApi]
public class ListArgoApplicationsController : SystemScopedApiController
{
    readonly IStreamConnectionManager<ListApplicationsResponse, ListApplicationsRequest> connectionManager;

    public ListArgoApplicationsController(IStreamConnectionManager<ListApplicationsResponse, ListApplicationsRequest> connectionManager)
    {
        this.connectionManager = connectionManager;
    }

    [HttpGet("spike/list-applications/{grpcClientId}")]
    public async Task<object> ListApplications(Guid grpcClientId, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return NotFound();
    }
}
