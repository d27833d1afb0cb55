/*
 * Hands a streaming gRPC call from a gateway to the unary stream connection manager, keyed by the
 * gateway's client id, and holds the call open until the manager reports that connection complete.
 * The server writes GetResourceEventsRequest messages and reads GetResourceEventsResponse messages
 * back.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public class ResourceEventsService(
    IHostApplicationLifetime hostApplicationLifetime,
    IUnaryStreamConnectionManager<GetResourceEventsResponse, GetResourceEventsRequest> connectionManager)
    : Octopus.ArgoCD.Gateway.MessageContracts.ResourceEventsService.ResourceEventsServiceBase
{
    public override async Task GetResourceEvents(IAsyncStreamReader<GetResourceEventsResponse> requestStream,
        IServerStreamWriter<GetResourceEventsRequest> responseStream, ServerCallContext context)
    {
        var httpContext = context.GetHttpContext();
        // Only a gateway principal is accepted; otherwise the call fails with InvalidArgument
        // before any connection is added.
        var principal = httpContext.User as ArgoCDGatewayGrpcClientPrincipal;
        if (principal == null)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "No ArgoCDGateway principal found"));

        // The linked token is cancelled when either the host begins stopping or the client's call
        // ends.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(
            hostApplicationLifetime.ApplicationStopping,
            context.CancellationToken);

        // The connection is keyed by the gateway's client id.
        var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);

        await connectionManager.AddUnaryConnection(connectionId, requestStream, responseStream, cts.Token);
        // Returning from this method ends the gRPC call, so the wait keeps the streams alive for
        // the connection manager.
        await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
    }
}
