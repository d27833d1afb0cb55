/*
 * gRPC endpoint that takes the application uids a gateway reports as current and sends a prune
 * command to the mediator. The command carries that gateway's client id and the parsed uids, and
 * the call returns an empty response.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.AspNetCore.Http;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public class PruneApplicationsService(IMediator mediator)
    : Octopus.ArgoCD.Gateway.MessageContracts.PruneApplicationsService.PruneApplicationsServiceBase
{
    public override async Task<PruneApplicationsResponse> PruneStaleApplications(
        PruneApplicationsRequest request,
        ServerCallContext context)
    {
        // The HTTP user must be an ArgoCDGatewayGrpcClientPrincipal; any other principal, or none,
        // fails the call with InvalidArgument.
        var principal = context.GetHttpContext().User as ArgoCDGatewayGrpcClientPrincipal;
        if (principal == null)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "No ArgoCD Gateway principal found"));

        // Every uid is parsed before the command is sent, so one value Guid.Parse rejects stops
        // the call with nothing pruned.
        var uids = request.CurrentApplicationUids.Select(x => Guid.Parse(x.Value)).ToList();

        // The client id comes from the authenticated principal, not from the request body.
        await mediator.Do(new PruneStaleArgoCDApplicationsCommand(principal.ClientId, uids), context.CancellationToken);

        return new PruneApplicationsResponse();
    }
}
